/*
 * Tests GenericRestCaller against a local HttpListener. In each check, Serve waits for one request
 * and returns a summary of it while the caller makes its blocking call, and then both the summary
 * and the response are checked. A single listener answers three requests in turn: a JSON POST, a
 * GET with a query string and raw content, and a multipart file upload. The second test uses a
 * port that nothing listens on, to see how a failed connection is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using RestServicesCaller;
using Xunit;

namespace Tests
{
    public class GenericRestCallerTests
    {
        // Answers one request with the given body and hands back what it received.
        static async Task<string> Serve(HttpListener listener, string answer)
        {
            var context = await listener.GetContextAsync();
            string received;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                // The summary is the method, the path with query, the X-Key header and the body,
                // joined by spaces, so an empty body leaves a trailing space.
                received = context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " "
                    + context.Request.Headers["X-Key"] + " " + reader.ReadToEnd();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return received;
        }

        [Fact]
        public async Task SendsHeadersBodiesQueriesAndFiles()
        {
            string url = "http://localhost:" + StandIn.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var caller = new GenericRestCaller(url);
            var headers = new Dictionary<string, string> { { "X-Key", "k1" } };

            // Serve is started before the call so that the listener is already waiting when the
            // blocking request goes out.
            var served = Serve(listener, "{\"ok\":true}");
            var response = caller.genericHttpPost("items", headers, new { name = "a" });
            Assert.Equal("POST /items k1 {\"name\":\"a\"}", await served);
            Assert.Equal("200", response.HttpStatusCode);
            Assert.True(response.IsSuccessful);
            Assert.Equal("{\"ok\":true}", response.Content);

            served = Serve(listener, "file body");
            // The test expects the null property to be left out of the query string, and passing
            // true to put the body in RawContent and leave Content null.
            response = caller.genericHttpGet("items", headers, new { id = 5, name = "ab", none = (string)null }, true);
            Assert.Equal("GET /items?id=5&name=ab k1 ", await served);
            Assert.Null(response.Content);
            Assert.Equal("file body", new StreamReader(response.RawContent).ReadToEnd());

            string file = Path.GetTempFileName();
            File.WriteAllText(file, "uploaded text");
            served = Serve(listener, "");
            // The dictionary maps a form field name to a file path, and the upload is expected as
            // a part named document that holds the file's text.
            response = caller.FilesHttpPost("upload", headers, new Dictionary<string, string> { { "document", file } });
            string upload = await served;
            Assert.StartsWith("POST /upload k1 ", upload);
            Assert.Contains("name=\"document\"", upload);
            Assert.Contains("uploaded text", upload);
            Assert.True(response.IsSuccessful);
            listener.Stop();
        }

        [Fact]
        public void ARefusedConnectionComesBackAsAnError()
        {
            var response = new GenericRestCaller("http://localhost:" + StandIn.FreePort() + "/")
                .genericHttpPut("items", new Dictionary<string, string>(), new { name = "a" });

            // With no listener, the caller is expected to return status 0 with both error fields
            // set rather than throw.
            Assert.Equal("0", response.HttpStatusCode);
            Assert.False(response.IsSuccessful);
            Assert.NotNull(response.ErrorMessage);
            Assert.NotNull(response.ErrorException);
        }
    }
}
