/*
 * Runs the console program end to end against a TdsServer seeded with one company and two content
 * databases, and captures what it prints. The first run must move every stored content into XML
 * files under lettered folders, clearing the Content column and recording the letter in Folder.
 * The second run must find nothing left to move.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DBManager;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        static async Task<string> RunProgram()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console.Out is swapped for a StringWriter around Main and restored in finally, so
            // even a throwing run puts the console back.
            Console.SetOut(output);
            try
            {
                await ReducesDBContentSize.Program.Main(new string[0]);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public async Task MovesTheContentsOverTheLimitIntoTheLetteredFoldersOnce()
        {
            // The server is started on the fixed port 14330 rather than on a free one.
            string server = StandIn.Start(14330);
            string company = Guid.NewGuid().ToString();
            // This string is 200000 characters between the tags; d2 uses it next to the small d1,
            // and o1 uses it alone in the others database.
            string large = "<large>" + new string('x', 200000) + "</large>";
            StandIn.AddCompanies(server, company, "AAA010101AAA");
            StandIn.AddContents(server, "document_" + company + "_content", "d1", "<doc1/>", "d2", large);
            StandIn.AddContents(server, "other_" + company + "_content", "o1", large);

            string output = await RunProgram();

            Assert.Contains("AAA010101AAA: " + company + " documents: total 2, process 2, error 0", output);
            Assert.Contains("AAA010101AAA: " + company + " others: total 1, process 1, error 0", output);
            string folder = Path.Combine("contents", company + "_SQL");
            // The layout is contents/<company>_SQL/DOC_<company>/<letter>/<guid>.xml; d1 lands in
            // A and d2 in B, while o1 under OTHER_ starts again at A.
            Assert.Equal("<doc1/>", File.ReadAllText(Path.Combine(folder, "DOC_" + company, "A", "d1.xml")));
            Assert.Equal(large, File.ReadAllText(Path.Combine(folder, "DOC_" + company, "B", "d2.xml")));
            Assert.Equal(large, File.ReadAllText(Path.Combine(folder, "OTHER_" + company, "A", "o1.xml")));
            DataTable rows = await SqlExecuter.Instance.execQueryTextWithResultAsync(
                "SELECT GuidDocument, Content, Folder FROM [document_" + company + "_content].dbo.DocumentContent", StandIn.ConnectionString(server));
            // Rows are compared in the order returned, so d1 must come before d2.
            Assert.Equal(new[] { "d1 A", "d2 B" }, rows.Rows.Cast<DataRow>().Select(row => row["GuidDocument"] + " " + row["Folder"]));
            Assert.All(rows.Rows.Cast<DataRow>(), row => Assert.Equal(DBNull.Value, row["Content"]));

            output = await RunProgram();

            // Zero totals on the second run show that rows already moved are not picked up again.
            Assert.Contains(company + " documents: total 0, process 0, error 0", output);
            Assert.Contains(company + " others: total 0, process 0, error 0", output);
        }
    }
}
