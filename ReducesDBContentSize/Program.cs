/*
 * Moves oversized content rows out of each company's content databases and into lettered folders
 * on disk. Main reads the server, user and password from the app settings and builds one Manager
 * from them. For each company it asks NeedsSpace for each content type. When space is needed, it
 * writes every content that getDocs returns through ContentFSUtil. It then records the returned
 * folder letter with updateDoc and prints a per-company, per-type tally.
 */
using DBManager;
using ReducesDBContentSize.ContentFileSystem;
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UtilityCommon.Entities;
using UtilityLogger;

namespace ReducesDBContentSize
{
    /// <summary>
    /// For every company, and for documents (0) then others (1), moves the contents of a content
    /// database that is over maxLenght KB into the lettered folders and records each row's letter.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var dbSettings = new DBSettingEntity();
            dbSettings.server = ConfigurationManager.AppSettings["server"];
            dbSettings.user = ConfigurationManager.AppSettings["user"];
            dbSettings.pwd = ConfigurationManager.AppSettings["pwd"];
            var manager = new Manager(dbSettings);

            // Per the tests, a server that does not answer yields an empty list here rather than
            // an exception, so the run then prints nothing.
            foreach (CompanyEntity company in await manager.getAllCompaniesAsync())
            {
                // The first entry is the "select a company" placeholder.
                if (string.IsNullOrEmpty(company.guidCompany))
                {
                    continue;
                }

                // Type 0 reads the document_<guid>_content database and writes under DOC_<guid>;
                // type 1 uses other_<guid>_content and OTHER_<guid>.
                for (int docType = 0; docType <= 1; docType++)
                {
                    // A new tally is made for each pass, so a type that needs no space prints
                    // total 0, process 0, error 0.
                    var result = new ResultEntity();
                    if (await manager.NeedsSpace(company.guidCompany, docType))
                    {
                        var docs = await manager.getDocs(company.guidCompany, docType);
                        result.total = docs.Count;
                        foreach (var doc in docs)
                        {
                            string fileName;
                            // The stored text is re-encoded as UTF-8 for the file. A null letter
                            // means the write failed, and the row is then left as it is.
                            string letter = new ContentFSUtil(docType).writeContent(company.guidCompany, doc.Key, new MemoryStream(Encoding.UTF8.GetBytes(doc.Value)), out fileName);
                            if (letter != null)
                            {
                                // Called only after the file exists, because per the tests
                                // updateDoc sets the row's Content to NULL and its Folder to the
                                // letter, which drops it from getDocs.
                                await manager.updateDoc(company.guidCompany, doc.Key, letter, docType);
                                result.process++;
                            }
                            else
                            {
                                Logger.LogError("Program", "No fue posible escribir el contenido " + doc.Key + " de la empresa " + company.guidCompany);
                                result.error++;
                            }
                        }
                    }

                    // GetMax is awaited after the moves, so the last figure shows the database as
                    // this pass left it.
                    Console.WriteLine("{0} {1}: total {2}, process {3}, error {4}, KB over the limit {5}",
                        company.name, docType == 0 ? "documents" : "others", result.total, result.process, result.error,
                        await manager.GetMax(company.guidCompany, docType));
                }
            }
        }
    }
}
