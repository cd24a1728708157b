/*
 * Checks UtilityCommon's JSON, file and XML helpers with round trips. A data row is turned into
 * JSON, stored and read back; a filtered documents response is deserialized and serialized again;
 * and metadata is written from a template and then parsed. Each test uses a new company GUID, so
 * files from different runs do not collide.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using UtilityCommon;
using UtilityCommon.Util;
using Xunit;

namespace Tests
{
    public class UtilityCommonTests
    {
        /// <summary>
        /// There are 25 column names, and GuidDocument is the only one expected at the top level of
        /// the JSON.
        /// </summary>
        static readonly string[] Columns = { "GuidDocument", "Status", "MetadataEstatusApp", "UserResponsibleApp",
            "ReferenceApp", "NotesApp", "ProcessApp", "NoPaymentStatusapp", "ClaveDescripcion", "SourceFile",
            "Type_Otro", "Type_Ext", "StartPeriodDate", "EndPeriodDate", "Period", "Year", "TotalPayRoll",
            "SalaryType", "Type", "IsAsoBancos", "IsAsoContabilidad", "IsAsoComercial", "ValidationStatus",
            "CancelDate", "CancelStatus" };

        [Fact]
        public void ADataRowBecomesJsonThatFileUtilKeeps()
        {
            var table = new DataTable();
            foreach (string column in Columns) table.Columns.Add(column);
            DataRow row = table.NewRow();
            foreach (string column in Columns) row[column] = column + "-value";
            // A DBNull cell is expected to come out as an empty string rather than null.
            row["CancelDate"] = DBNull.Value;

            string json = JsonUtil.getJsonObject(row);
            JObject parsed = JObject.Parse(json);
            Assert.Equal(new[] { "GuidDocument", "Metadata" }, parsed.Properties().Select(p => p.Name));
            Assert.Equal("GuidDocument-value", (string)parsed["GuidDocument"]);
            // The other 24 columns, which is Columns.Length - 1, all go under Metadata.
            Assert.Equal(Columns.Length - 1, ((JObject)parsed["Metadata"]).Count);
            Assert.Equal("Status-value", (string)parsed["Metadata"]["Status"]);
            Assert.Equal("", (string)parsed["Metadata"]["CancelDate"]);

            string company = Guid.NewGuid().ToString();
            FileUtil.saveJSON(company, json, "doc1");
            // Reading with true must return the exact JSON text that was saved for that company
            // and document.
            Assert.Equal(json, FileUtil.getContentFile(company, "doc1", true));
        }

        [Fact]
        public void AFilteredDocumentsResponseKeepsItsMetadata()
        {
            string json = "{\"numDocuments\":1,\"metadata\":[{\"guidDocument\":\"d1\",\"uuid\":\"u1\",\"status\":\"s1\",\"associations\":[{\"guidRel\":\"r1\","
                + "\"guidPer\":\"p1\",\"appType_exp\":\"a1\",\"type_exp\":\"t1\",\"comment_exp\":\"c1\",\"timestamp_exp\":\"2024-01-02T15:04:05\"}]}]}";

            // Serializing the deserialized object must give back the input character for
            // character, so the property names, their order and the timestamp format all have to
            // survive.
            Assert.Equal(json, JsonUtil.serializeObject(JsonUtil.deserializeObject<DTOFilteredDocuments>(json)));
        }

        [Fact]
        public void WritesTheMetadataFromTheEmbeddedTemplate()
        {
            string company = Guid.NewGuid().ToString();

            // The timestamp is passed with a space between date and time, and is expected back
            // with a T separator and the milliseconds kept.
            XMLUtil.getXMLMetadata(company, "doc1", "hash1", "2024-01-02 15:04:05.678", "<Invoice Total=\"10\" />");

            XElement metadata = XElement.Parse(FileUtil.getContentFile(company, "doc1"));
            Assert.Equal("doc1", (string)metadata.Attribute("GuidDocument"));
            Assert.Equal("hash1", (string)metadata.Attribute("Hash"));
            Assert.Equal("2024-01-02T15:04:05.678", (string)metadata.Attribute("TimeStamp"));
            // The XML passed in is expected to be embedded as a child of the Document element
            // whose Type is XML.
            XElement document = metadata.Elements("Document").Single(d => (string)d.Attribute("Type") == "XML");
            Assert.Equal("10", (string)document.Element("Invoice").Attribute("Total"));
        }
    }
}
