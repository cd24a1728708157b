/*
 * Tests ContentFSUtil against the real file system, under a relative contents folder. Each test
 * uses a new GUID as its company, so runs never share folders. The first test covers letter
 * choice, file naming, the <company>_SQL/DOC_<company>/<letter> layout, reading with and without a
 * letter, and deletion. The second test checks that type 1 writes under the OTHER_ prefix.
 */
using System;
using System.IO;
using System.Text;
using ReducesDBContentSize.ContentFileSystem;
using Xunit;

namespace Tests
{
    public class ContentFSUtilTests
    {
        static Stream Content(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        static string Read(Stream stream)
        {
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        [Fact]
        public void WritesIntoTheEmptiestLetterReadsBackAndDeletes()
        {
            string company = Guid.NewGuid().ToString();
            var documents = new ContentFSUtil(0);

            Assert.Equal("A", documents.writeContent(company, "doc1", Content("<one/>"), out string fileName));
            Assert.Equal("doc1.xml", fileName);
            string path = Path.Combine("contents", company + "_SQL", "DOC_" + company, "A", "doc1.xml");
            Assert.Equal("<one/>", File.ReadAllText(path));
            // Folder A now holds doc1, so the next write to this company is expected in B.
            Assert.Equal("B", documents.writeContent(company, "doc2", Content("<two/>"), out _));

            Assert.Equal("<one/>", Read(documents.getContentFile(company, "doc1.xml", "A")));
            // The file is made read-only first, so getContentFile must open it for reading only.
            File.SetAttributes(Path.Combine("contents", company + "_SQL", "DOC_" + company, "B", "doc2.xml"), FileAttributes.ReadOnly);
            Assert.Equal("<two/>", Read(documents.getContentFile(company, "doc2.xml", "B")));
            // Without a letter, the key alone must find doc2.xml in whichever folder holds it, and
            // a key with no file must give null.
            Assert.Equal("<two/>", Read(documents.getContentFile(company, "doc2")));
            Assert.Null(documents.getContentFile(company, "doc3"));

            Assert.True(documents.delete(company, "doc1.xml", "A"));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void OtherDocumentsGoUnderTheOtherPrefix()
        {
            string company = Guid.NewGuid().ToString();

            Assert.Equal("A", new ContentFSUtil(1).writeContent(company, "doc1", Content("<other/>"), out _));
            Assert.True(File.Exists(Path.Combine("contents", company + "_SQL", "OTHER_" + company, "A", "doc1.xml")));
        }
    }
}
