/*
 * Front end over one DBOperations built from the connection settings. Each per-company call first
 * sets the company on that shared instance and then delegates, so the company set most recently is
 * the one in effect. The space checks compare the database's used kilobytes with the maxLenght app
 * setting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading.Tasks;
using UtilityCommon.Entities;
using UtilityLogger;

namespace DBManager
{
    public class Manager
    {
        DBOperations dbOp;
        public Manager(DBSettingEntity dbSettings)
        {
            dbOp = new DBOperations(dbSettings.server, dbSettings.user, dbSettings.pwd);
        }


        public async Task<List<CompanyEntity>> getAllCompaniesAsync()
        {
            var companies = await dbOp.getCompaniesAsync();
            // An empty list also stands for a failed connection or script, since DBOperations
            // returns empty lists in those cases.
            if (companies.Count == 0)
            {
                Logger.LogInfo(MethodBase.GetCurrentMethod().Name, "No fue posible recuperar las empresas registradas en el ADD");
            }
            return companies;
        }


        public async Task<Dictionary<String, String>> getDocs(string guidCompany, int documentType)
        {
            dbOp.setGuidCompany(guidCompany);
            return await dbOp.getMilDocs(documentType);
        }

        /// <summary>
        /// Used 5000 KB against a maxLenght of 4000 returns true. Nothing here is awaited, so the
        /// work runs synchronously before the task completes.
        /// </summary>
        public async Task<bool> NeedsSpace(string guidCompany, int docType)
        {
            var maxMemory = float.Parse(ConfigurationManager.AppSettings["maxLenght"]);
            dbOp.setGuidCompany(guidCompany);
            var dbName = docType == 0
                       ? "document" +"_"+guidCompany+"_content"
                       : "other"+"_"+guidCompany+"_content";

            return dbOp.getBDUsedSpace(dbName) >= maxMemory;
        }

        /// <summary>
        /// Returns used space minus the limit: 5000 KB used and a limit of 4000 gives 1000, and a
        /// negative result is the remaining headroom.
        /// </summary>
        public async Task<float> GetMax(string guidCompany, int docType)
        {
            var maxMemory = float.Parse(ConfigurationManager.AppSettings["maxLenght"]);
            dbOp.setGuidCompany(guidCompany);
            var dbName = docType == 0
                       ? "document"+"_"+guidCompany+"_content"
                       : "other"+"_"+guidCompany+"_content";

            return dbOp.getBDUsedSpace(dbName) - maxMemory;
        }

        public async Task updateDoc(string guidCompany, string guidDocument, string directory, int documentType)
        {
            dbOp.setGuidCompany(guidCompany);
            await dbOp.updateDoc(guidDocument, directory, documentType);
        }


    }
}
