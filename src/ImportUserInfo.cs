/*
 * Synchronises directory user accounts into the user table, keyed by account name. GetUserBaseInfo
 * pages through every person/user object under ADPath. It copies name, contact and title
 * attributes and resolves the manager to a stored user ID. It then adds or updates the row and
 * finally deletes stored users the directory no longer returns. UpdateUserInfo runs afterwards,
 * once organisations exist, and gives each stored user the org ID matching the leading letters of
 * the user's display name.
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
    class ImportUserInfo
    {
        Database db = null;
        string strADPath = "";
        public ImportUserInfo()
        {
            db = DatabaseFactory.CreateDatabase();

            strADPath = System.Configuration.ConfigurationManager.AppSettings["ADPath"].ToString();
        }

        public void GetUserBaseInfo()
        {
            using DirectoryEntry entry = new DirectoryEntry(strADPath);
            string strFilter = "(&(objectCategory=person)(objectClass=user))";
            using DirectorySearcher searcher = new DirectorySearcher(entry, strFilter);
            searcher.Sort = new SortOption("name", SortDirection.Ascending);
            // Pages past the server's size limit, so no account is left out and then deleted.
            searcher.PageSize = 1000;
            using SearchResultCollection resultCol = searcher.FindAll();

            ArrayList listUser = new ArrayList();

            foreach (SearchResult item in resultCol)
            {
                // Each attribute stays empty when the account lacks it, and an update then
                // overwrites the stored value with empty text.
                string strUserName = "", strRealName = "", strEmail = "", strMobile = "", strPhone = "", strJobTitle = "", strManager = "";
                long lManagerID = 0;
                // Property names are matched case-insensitively by lower-casing them first.
                foreach (string strPropName in item.Properties.PropertyNames)
                {
                    if (strPropName.ToLower() == "samaccountname")
                    {
                        strUserName = item.Properties[strPropName][0].ToString();
                    }

                    if (strPropName.ToLower() == "name")
                    {
                        strRealName = item.Properties[strPropName][0].ToString();
                    }

                    if (strPropName.ToLower() == "mail")
                    {
                        strEmail = item.Properties[strPropName][0].ToString();
                    }

                    if (strPropName.ToLower() == "mobile")
                    {
                        strMobile = item.Properties[strPropName][0].ToString();
                    }

                    if (strPropName.ToLower() == "telephonenumber")
                    {
                        strPhone = item.Properties[strPropName][0].ToString();
                    }

                    if (strPropName.ToLower() == "title")
                    {
                        strJobTitle = item.Properties[strPropName][0].ToString();
                    }

                    if (strPropName.ToLower() == "manager")
                    {
                        strManager = item.Properties[strPropName][0].ToString();
                        // The manager is a distinguished name. For 'CN=X,OU=Y', IndexOf("CN") is 0
                        // so the start is 3, and the first comma is at 4. Substring(3, 1) then
                        // gives 'X'.
                        int nStartIndex = strManager.IndexOf("CN") + 3;
                        int nEndIndex = strManager.IndexOf(',');

                        string strManagerName = strManager.Substring(nStartIndex, nEndIndex - nStartIndex);
                        // The manager is resolved by display name against the users stored at this
                        // moment.
                        lManagerID = Utility.GetUserIDByRealName(strManagerName);
                    }
                }

                // The collected account names form the keep list for CheckDBUserExistInAD.
                listUser.Add(strUserName);

                bool bExist = CheckADInDB(strUserName);
                if (!bExist)
                {
                    // This overload fills the stored procedure's parameters by position, so the
                    // argument order must match the procedure's parameter order.
                    db.ExecuteNonQuery("AddUser", -1, strUserName, strRealName, strEmail, strMobile,
                        strPhone, 0, strJobTitle, lManagerID); //-1 not know org yet, with be update later
                }
                else
                {
                    // UpdateUser gets the same values except the leading org value passed to
                    // AddUser.
                    db.ExecuteNonQuery("UpdateUser", strUserName, strRealName, strEmail, strMobile,
                        strPhone, 0, strJobTitle, lManagerID);
                }
            }

            // Runs only after every page has been read, so no stored user is deleted merely
            // because it had not been reached yet.
            CheckDBUserExistInAD(listUser);
        }

        /// <summary>
        /// Depends on orgs being stored first. When no org matches the derived code, GetOrgIDByCode
        /// returns 0 and that value is stored.
        /// </summary>
        public void UpdateUserInfo()
        {
            //update user's OrgID in user table
            DbCommand cmd = db.GetStoredProcCommand("GetUserByID");
            // ID 0 is passed, and every returned row is processed.
            db.AddInParameter(cmd, "@UserID", DbType.Int64, 0);
            using (IDataReader dr = db.ExecuteReader(cmd))
            {
                string strName = "";
                long lUserID = 0, lOrgID = 0;
                string strOrgCode = "";
                while (dr.Read())
                {                    
                    lUserID = Convert.ToInt64(dr["UserID"]);
                    // The org code is derived from the display name, not the account name. For
                    // example, 'QX07 Desk' gives 'QX'.
                    strName = dr["RealName"].ToString();

                    //Get OrgCode By Name
                    strOrgCode = Utility.GetOrgCode(strName);

                    //Get OrgID By OrgCode
                    lOrgID = Utility.GetOrgIDByCode(strOrgCode);

                    //Update User Table
                    cmd = db.GetStoredProcCommand("SetUserOrgID");
                    db.AddInParameter(cmd, "@UserID", DbType.Int64, lUserID);
                    db.AddInParameter(cmd, "@OrgID", DbType.Int64, lOrgID);

                    db.ExecuteNonQuery(cmd);

                }
            }
        }

        public bool CheckADInDB(string strUserName)
        {
            bool bExist = false;

            DbCommand cmd = db.GetStoredProcCommand("CheckUserADInDB");

            db.AddInParameter(cmd, "@UserName", DbType.String, strUserName);
            db.AddOutParameter(cmd, "@CheckResult", DbType.Boolean, 1);

            db.ExecuteNonQuery(cmd);

            bExist = Convert.ToBoolean(cmd.Parameters["@CheckResult"].Value);

            return bExist;
        }

        /// <summary>
        /// Deletes each stored user whose account name is not in listADUser. The match is exact and
        /// case-sensitive.
        /// </summary>
        public bool CheckDBUserExistInAD(ArrayList listADUser)
        {
            bool bExist = false;

            string strUserName = "";

            DbCommand cmd = db.GetStoredProcCommand("GetUserByID");
            // Same ID-0 query as UpdateUserInfo, read here as the full list of stored users.
            db.AddInParameter(cmd, "@UserID", DbType.String, 0);

            using (IDataReader dr = db.ExecuteReader(cmd))
            {
                while (dr.Read())
                {
                    strUserName = dr["UserName"].ToString();
                    if (listADUser.IndexOf(strUserName) == -1)
                    {
                        DeleteUserByName(strUserName);
                    }
                }
            }

            return bExist;
        }

        public void DeleteUserByName(string strUserName)
        {
            DbCommand cmd = db.GetStoredProcCommand("DeleteUserByName");

            db.AddInParameter(cmd, "@UserName", DbType.String, strUserName);

            db.ExecuteNonQuery(cmd);
        }
    }
}
