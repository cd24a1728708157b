/*
 * Sends HTTP requests through RestSharp to one base URL fixed at construction and copies each
 * outcome into a ResponseRestCaller. Each public method builds a new RestClient and RestRequest
 * and adds every header from the dictionary. It then attaches a JSON body, a query string or
 * files, executes the request synchronously, and copies the status code, success flag, content and
 * error fields. Any exception raised inside a method is logged through Logger and stored in
 * ErrorException instead of being rethrown, so callers must inspect the returned object. The base
 * URL is the only state shared between calls.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UtilityCommon;
using UtilityLogger;

namespace RestServicesCaller
{
    public class GenericRestCaller
    {
        /// <summary>
        /// Appended after the method name in every log entry written by the catch blocks below.
        /// </summary>
        private const String ERROR_MESSAGE = "Error en el cliente genérico REST";
        /// <summary>
        /// Every request creates a new RestClient from this value, so each resource argument is
        /// resolved relative to it.
        /// </summary>
        private String URL_Server = String.Empty;
        
        public GenericRestCaller(string url)
        {
            this.URL_Server = url;
        }

        /// <summary>
        /// Only genericHttpGet calls this, and it appends the result directly to the resource path,
        /// so a resource that already contains a query string gets a second "?" segment.
        /// </summary>
        private string getQueryString(object obj)
        {
            string queryString = "?";
            // Only public instance properties with a non-null value are emitted, each via
            // ToString(), and values are URL-encoded. Example: new { id = 5, name = "a b" } yields
            // "?id=5&name=a%20b"; an object whose properties are all null yields just "?".
            var values =
                from p in obj.GetType().GetProperties()
                where p.GetValue(obj, null) != null
                select p.Name + "=" + Uri.EscapeDataString(p.GetValue(obj, null).ToString());
            return queryString += String.Join("&", values.ToArray());
        }

        public ResponseRestCaller genericHttpPost(string resource, Dictionary<String, String> headers, object parameters)
        {
            // Created before the try so that a partially filled response can still be returned
            // when an exception is caught.
            ResponseRestCaller response = new ResponseRestCaller();
            try
            {
                RestClient client = new RestClient(this.URL_Server);
                RestRequest request = new RestRequest(resource, Method.POST);
                // Keys and Values of a Dictionary enumerate in the same order, so each
                // ElementAt(i) pair matches. A null headers dictionary throws here inside the try
                // and ends up in ErrorException.
                for(int i = 0; i < headers.Count; i++)
                {
                    request.AddHeader(headers.Keys.ElementAt(i), headers.Values.ElementAt(i));
                }
                // The parameters object is serialized by RestSharp as the JSON request body.
                request.AddJsonBody(parameters);
                IRestResponse executedResponse = client.Execute(request);
                // The status enum is cast to its numeric value before formatting, so NotFound is
                // stored as "404" and not as the enum name.
                response.HttpStatusCode = ((int)executedResponse.StatusCode).ToString();
                response.IsSuccessful = executedResponse.IsSuccessful;
                response.Content = executedResponse.Content;
                // Failures that RestSharp reports on the response instead of throwing reach the
                // caller only through these two fields.
                response.ErrorException = executedResponse.ErrorException;
                response.ErrorMessage = executedResponse.ErrorMessage;
            }
            catch(Exception e)
            {
                // GetCurrentMethod yields the enclosing method's name, so the entry reads like
                // "genericHttpPost - " followed by the message. Fields assigned before the failure
                // keep their values.
                Logger.LogError(this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name + " - " + ERROR_MESSAGE, e);               
                response.ErrorException = e;
            }
            return response;
        }

        /// <summary>
        /// The isFile flag decides whether the body is returned as a stream in RawContent or as
        /// text in Content. Only one of the two is filled.
        /// </summary>
        public ResponseRestCaller genericHttpGet(string resource, Dictionary<String, String> headers, object parameters, Boolean isFile = false)
        {
            ResponseRestCaller response = new ResponseRestCaller();
            try
            {
                String resourceAux = resource;
                // With null parameters the resource is used unchanged. A non-null object whose
                // properties are all null still adds a bare "?".
                if(parameters != null)
                {
                    resourceAux += getQueryString(parameters);
                }
                RestClient client = new RestClient(this.URL_Server);
                RestRequest request = new RestRequest(resourceAux, Method.GET);
                // Same header handling as in genericHttpPost, so a null dictionary is caught and
                // reported the same way.
                for (int i = 0; i < headers.Count; i++)
                {
                    request.AddHeader(headers.Keys.ElementAt(i), headers.Values.ElementAt(i));
                }
                IRestResponse executedResponse = client.Execute(request);
                response.HttpStatusCode = ((int)executedResponse.StatusCode).ToString();
                response.IsSuccessful = executedResponse.IsSuccessful;
                if (isFile)
                {
                    // The MemoryStream wraps the raw byte array. If RawBytes is null, the
                    // constructor throws ArgumentNullException, which the catch stores after
                    // HttpStatusCode and IsSuccessful have already been set.
                    response.RawContent = new MemoryStream(executedResponse.RawBytes);
                }
                else
                {
                    response.Content = executedResponse.Content;
                }
                response.ErrorException = executedResponse.ErrorException;
                response.ErrorMessage = executedResponse.ErrorMessage;
            }
            catch (Exception e)
            {
                Logger.LogError(this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name + " - " + ERROR_MESSAGE, e);
                response.ErrorException = e;
            }
            return response;
        }

        /// <summary>
        /// Identical to genericHttpPost except for the PUT verb.
        /// </summary>
        public ResponseRestCaller genericHttpPut(string resource, Dictionary<String, String> headers, object parameters)
        {
            ResponseRestCaller response = new ResponseRestCaller();
            try
            {
                RestClient client = new RestClient(this.URL_Server);
                RestRequest request = new RestRequest(resource, Method.PUT);
                for (int i = 0; i < headers.Count; i++)
                {
                    request.AddHeader(headers.Keys.ElementAt(i), headers.Values.ElementAt(i));
                }
                // As with POST, a null parameters value is handed to RestSharp unchanged.
                request.AddJsonBody(parameters);
                IRestResponse executedResponse = client.Execute(request);
                response.HttpStatusCode = ((int)executedResponse.StatusCode).ToString();
                response.IsSuccessful = executedResponse.IsSuccessful;
                response.Content = executedResponse.Content;
                response.ErrorException = executedResponse.ErrorException;
                response.ErrorMessage = executedResponse.ErrorMessage;
            }
            catch (Exception e)
            {
                Logger.LogError(this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name + " - " + ERROR_MESSAGE, e);
                response.ErrorException = e;
            }
            return response;
        }

        /// <summary>
        /// Builds the request exactly like genericHttpPost but with the DELETE verb.
        /// </summary>
        public ResponseRestCaller genericHttpDelete(string resource, Dictionary<String, String> headers, object parameters)
        {
            ResponseRestCaller response = new ResponseRestCaller();
            try
            {
                RestClient client = new RestClient(this.URL_Server);
                RestRequest request = new RestRequest(resource, Method.DELETE);
                for (int i = 0; i < headers.Count; i++)
                {
                    request.AddHeader(headers.Keys.ElementAt(i), headers.Values.ElementAt(i));
                }
                // The body is attached to the DELETE request just as for POST and PUT.
                request.AddJsonBody(parameters);
                IRestResponse executedResponse = client.Execute(request);
                response.HttpStatusCode = ((int)executedResponse.StatusCode).ToString();
                response.IsSuccessful = executedResponse.IsSuccessful;
                response.Content = executedResponse.Content;
                response.ErrorException = executedResponse.ErrorException;
                response.ErrorMessage = executedResponse.ErrorMessage;
            }
            catch (Exception e)
            {
                Logger.LogError(this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name + " - " + ERROR_MESSAGE, e);
                response.ErrorException = e;
            }
            return response;
        }

        /// <summary>
        /// Each files entry pairs a form field name (key) with a file path (value), and RestSharp
        /// sends them as multipart form data. Headers are added first, then files, and no JSON body
        /// is sent.
        /// </summary>
        public ResponseRestCaller FilesHttpPost(string resource, Dictionary<String, String> headers, Dictionary<String, String> files)
        {
            ResponseRestCaller response = new ResponseRestCaller();
            try
            {
                RestClient client = new RestClient(this.URL_Server);
                RestRequest request = new RestRequest(resource, Method.POST);
                for (int i = 0; i < headers.Count; i++)
                {
                    request.AddHeader(headers.Keys.ElementAt(i), headers.Values.ElementAt(i));
                }
                // A null files dictionary throws here inside the try and is returned through
                // ErrorException.
                for (int i = 0; i < files.Count; i++)
                {
                    request.AddFile(files.Keys.ElementAt(i), files.Values.ElementAt(i));
                }
                IRestResponse executedResponse = client.Execute(request);
                response.HttpStatusCode = ((int)executedResponse.StatusCode).ToString();
                response.IsSuccessful = executedResponse.IsSuccessful;
                response.Content = executedResponse.Content;
                response.ErrorException = executedResponse.ErrorException;
                response.ErrorMessage = executedResponse.ErrorMessage;
            }
            catch (Exception e)
            {
                Logger.LogError(this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name + " - " + ERROR_MESSAGE, e);
                response.ErrorException = e;
            }
            return response;
        }

        /// <summary>
        /// Same as FilesHttpPost but sends the multipart request with the PUT verb.
        /// </summary>
        public ResponseRestCaller FilesHttpPut(string resource, Dictionary<String, String> headers, Dictionary<String, String> files)
        {
            ResponseRestCaller response = new ResponseRestCaller();
            try
            {
                RestClient client = new RestClient(this.URL_Server);
                RestRequest request = new RestRequest(resource, Method.PUT);
                for (int i = 0; i < headers.Count; i++)
                {
                    request.AddHeader(headers.Keys.ElementAt(i), headers.Values.ElementAt(i));
                }
                for (int i = 0; i < files.Count; i++)
                {
                    // Each path is handed to RestSharp, which reads the file contents from disk.
                    request.AddFile(files.Keys.ElementAt(i), files.Values.ElementAt(i));
                }
                IRestResponse executedResponse = client.Execute(request);
                response.HttpStatusCode = ((int)executedResponse.StatusCode).ToString();
                response.IsSuccessful = executedResponse.IsSuccessful;
                response.Content = executedResponse.Content;
                response.ErrorException = executedResponse.ErrorException;
                response.ErrorMessage = executedResponse.ErrorMessage;
            }
            catch (Exception e)
            {
                Logger.LogError(this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name + " - " + ERROR_MESSAGE, e);
                response.ErrorException = e;
            }
            return response;
        }
    }
}
