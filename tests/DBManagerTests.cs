/*
 * Tests Manager and SqlExecuter against a server that each test starts through StandIn.Start,
 * whose returned server string goes into the settings with fixed credentials. Test data is loaded
 * with the StandIn helpers and plain SQL. The tests check the company list and its placeholder,
 * and an empty list when nothing answers. They check that content is read per type database, and
 * that updateDoc nulls the content, records the folder, lowers GetMax and clears NeedsSpace. They
 * also check that SqlExecuter returns row counts and runs sp_executesql.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using DBManager;
using UtilityCommon.Entities;
using Xunit;

namespace Tests
{
    public class DBManagerTests
    {
        static Manager ManagerOf(string server)
        {
            return new Manager(new DBSettingEntity { server = server, user = "sa", pwd = "pwd" });
        }

        [Fact]
        public async Task ListsTheRegisteredCompaniesAfterThePlaceholder()
        {
            string server = StandIn.Start();
            StandIn.AddCompanies(server, "g1", "AAA010101AAA", "g2", "BBB020202BBB");

            List<CompanyEntity> companies = await ManagerOf(server).getAllCompaniesAsync();

            // Each name is "RFC: guid", and the list opens with a placeholder whose guid is empty,
            // the entry that Program skips.
            Assert.Equal(new[] { "-- Seleccionar una empresa --", "AAA010101AAA: g1", "BBB020202BBB: g2" }, companies.Select(c => c.name));
            Assert.Equal(new[] { "", "g1", "g2" }, companies.Select(c => c.guidCompany));
            Assert.Equal("BBB020202BBB", companies[2].RFC);
        }

        [Fact]
        public async Task AServerThatDoesNotAnswerGivesNoCompanies()
        {
            // Nothing listens on the port FreePort gives, so this checks that a failed connection
            // yields an empty list rather than an exception.
            Assert.Empty(await ManagerOf("localhost," + StandIn.FreePort()).getAllCompaniesAsync());
        }

        [Fact]
        public async Task ReadsTheContentsOfTheDocumentAndTheOtherDatabase()
        {
            string server = StandIn.Start();
            StandIn.AddContents(server, "document_C1_content", "d1", "<doc1/>", "d2", "<doc2/>");
            StandIn.AddContents(server, "other_C1_content", "o1", "<other1/>");
            Manager manager = ManagerOf(server);

            // Type 0 reads document_C1_content and type 1 reads other_C1_content; a company with
            // no content database gives an empty dictionary, not an error.
            Assert.Equal(new Dictionary<string, string> { { "d1", "<doc1/>" }, { "d2", "<doc2/>" } }, await manager.getDocs("C1", 0));
            Assert.Equal(new Dictionary<string, string> { { "o1", "<other1/>" } }, await manager.getDocs("C1", 1));
            Assert.Empty(await manager.getDocs("C2", 0));
        }

        [Fact]
        public async Task MovingAContentOutRecordsItsFolderAndFreesTheSpace()
        {
            string server = StandIn.Start();
            StandIn.AddContents(server, "document_c1_content", "d1", "<small/>");
            Manager manager = ManagerOf(server);
            float before = await manager.GetMax("c1", 0);
            Assert.False(await manager.NeedsSpace("c1", 0));

            // Adding about 200,000 characters must raise GetMax by more than 150 and turn
            // NeedsSpace true, so the space limit lies between the small and the large state.
            StandIn.Run(server, "INSERT INTO [document_c1_content].dbo.DocumentContent (GuidDocument, Content) VALUES (@guid, @content)",
                ("@guid", "d2"), ("@content", "<large>" + new string('x', 200000) + "</large>"));
            float full = await manager.GetMax("c1", 0);
            Assert.True(full > before + 150);
            Assert.True(await manager.NeedsSpace("c1", 0));

            // Recording folder B must null the content, keep the letter in the Folder column, drop
            // d2 from getDocs and lower GetMax by more than 150, which clears NeedsSpace.
            await manager.updateDoc("c1", "d2", "B", 0);

            DataTable row = await SqlExecuter.Instance.execQueryTextWithResultAsync(
                "SELECT Content, Folder FROM [document_c1_content].dbo.DocumentContent WHERE GuidDocument = 'd2'", StandIn.ConnectionString(server));
            Assert.Equal(DBNull.Value, row.Rows[0]["Content"]);
            Assert.Equal("B", row.Rows[0]["Folder"]);
            Assert.Equal(new[] { "d1" }, (await manager.getDocs("c1", 0)).Keys);
            Assert.True(await manager.GetMax("c1", 0) < full - 150);
            Assert.False(await manager.NeedsSpace("c1", 0));
        }

        [Fact]
        public async Task SqlExecuterCountsRowsAndRunsStoredProcedures()
        {
            string server = StandIn.Start();
            StandIn.AddCompanies(server, "g1", "AAA010101AAA", "g2", "BBB020202BBB");
            string master = StandIn.ConnectionString(server);

            // execQueryTextAsync returns the rows affected: 2 here, and 3 after the insert that
            // runs through execQueryTextWithResultAsync.
            Assert.Equal(2, await SqlExecuter.Instance.execQueryTextAsync("UPDATE [companies].dbo.Company SET RFC = 'CCC030303CCC'", master));
            await SqlExecuter.Instance.execQueryTextWithResultAsync("INSERT INTO [companies].dbo.Company (GuidCompany, RFC) VALUES ('g3', 'DDD030303DDD')", master);
            Assert.Equal(3, await SqlExecuter.Instance.execQueryTextAsync("UPDATE [companies].dbo.Company SET RFC = 'CCC030303CCC'", master));

            // @stmt and @params are passed by name, as a caller would; @guid is bound as a
            // parameter of the statement.
            DataTable table = await SqlExecuter.Instance.executeStoredProcWithResult("sp_executesql", new List<IDataParameter>
            {
                new SqlParameter("@stmt", "SELECT GuidCompany FROM [companies].dbo.Company WHERE GuidCompany = @guid"),
                new SqlParameter("@params", "@guid NVARCHAR(36)"),
                new SqlParameter("@guid", "g2")
            }, master);
            Assert.Equal("g2", Assert.Single(table.Rows.Cast<DataRow>())["GuidCompany"]);
        }
    }
}
