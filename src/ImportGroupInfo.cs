/*
 * Mirrors directory groups into the database. Each group under ADPath is read and its name
 * collected. It is inserted through AddGroup when CheckADGroupInDB reports it missing, and updated
 * through UpdateGroupByName otherwise. After the loop, every stored group whose name was not
 * collected is deleted, so the table ends up matching the directory by group name. All calls share
 * the single Database created in the constructor.
 */
using System;
using System.Data;
using System.Data.Common;
using System.DirectoryServices;
using System.Collections;
using System.Configuration;

using Microsoft.Practices.EnterpriseLibrary.Data;

namespace ADSyn
{
    public class ImportGroupInfo
    {

        Database db = null;
        string strADPath = "";
        public ImportGroupInfo()
        {
            // Uses the default database named in the Enterprise Library configuration.
            db = DatabaseFactory.CreateDatabase();

            // Throws when the ADPath setting is absent, because ToString is called on the null
            // lookup result.
            strADPath = System.Configuration.ConfigurationManager.AppSettings["ADPath"].ToString();
        }

        public void GetGroupInfo()
        {
            string strFilter = "(&(objectCategory=group)(objectClass=group))";
            using DirectoryEntry entry = new DirectoryEntry(strADPath);
            using DirectorySearcher searcher = new DirectorySearcher(entry, strFilter);
            searcher.Sort = new SortOption("name", SortDirection.Ascending);
            using SearchResultCollection resultCol = searcher.FindAll();
            ArrayList listGroups = new ArrayList();
            foreach (SearchResult item in resultCol)
            {
                // The description stays empty when the group has none, and the update below then
                // writes that empty text over any stored description.
                string strGroupName = "", strGroupDesc = "";
                foreach (string strName in item.Properties.PropertyNames)
                {
                    strGroupName = item.Properties["name"][0].ToString();

                    if (strName.ToLower() == "description")
                    {
                        strGroupDesc = item.Properties[strName][0].ToString();
                    }
                }

                // The collected names form the keep list for CheckDBGroupInAD.
                listGroups.Add(strGroupName);
                bool bExist = CheckADInDB(strGroupName);
                if (!bExist)
                {
                    DbCommand cmd = db.GetStoredProcCommand("AddGroup");
                    db.AddInParameter(cmd, "@GroupName", DbType.String, strGroupName);
                    db.AddInParameter(cmd, "@GroupDesc", DbType.String, strGroupDesc);
                    db.ExecuteNonQuery(cmd);
                }
                else
                {
                    UpdateGroupByName(strGroupName, strGroupDesc);
                }
            }

            // This must run after the loop, once every directory name is in the list. Run earlier,
            // it would delete groups not yet seen.
            CheckDBGroupInAD(listGroups);
        }

        private bool CheckADInDB(string strGroupName)
        {
            bool bExist = false;

            DbCommand cmd = db.GetStoredProcCommand("CheckADGroupInDB");

            db.AddInParameter(cmd, "@GroupName", DbType.String, strGroupName);
            db.AddOutParameter(cmd, "@CheckResult", DbType.Boolean, 1);

            db.ExecuteNonQuery(cmd);

            bExist = Convert.ToBoolean(cmd.Parameters["@CheckResult"].Value);

            return bExist;
        }

        private void UpdateGroupByName(string strGroupName, string strGroupDesc)
        {
            DbCommand cmd = db.GetStoredProcCommand("UpdateGroupByName");

            db.AddInParameter(cmd, "@GroupName", DbType.String, strGroupName);
            db.AddInParameter(cmd, "@GroupDesc", DbType.String, strGroupDesc);

            db.ExecuteNonQuery(cmd);
        }

        private void CheckDBGroupInAD(ArrayList listGroups)
        {
            DbCommand cmd = db.GetStoredProcCommand("GetAllGroupInfo");

            using (IDataReader dr = db.ExecuteReader(cmd))
            {
                string strGroupName = "";
                while (dr.Read())
                {
                    strGroupName = dr["GroupName"].ToString();

                    // IndexOf uses string equality, so the match is exact and case-sensitive. It
                    // is also a linear scan for each stored row.
                    if (listGroups.IndexOf(strGroupName) == -1)
                    {
                        DeleteGroupByName(strGroupName);
                    }
                }
            }
        }

        private void DeleteGroupByName(string strGroupName)
        {
            DbCommand cmd = db.GetStoredProcCommand("DeleteGroupByName");

            db.AddInParameter(cmd, "@GroupName", DbType.String, strGroupName);

            db.ExecuteNonQuery(cmd);
        }
    }
}
