/*
 * Synchronises directory organisational units into the organisation table, then fills in fields
 * derived from each org code. GetOrgBaseInfo reads every OU under ADPath and takes the leading
 * letters of its name as the code. It inserts or updates the row by that code, then deletes stored
 * orgs whose code no OU yielded. UpdateOrgInfo later walks the stored rows and sets each one's
 * parent ID, admin ID and email from its code. Codes form a prefix hierarchy: an org's parent is
 * the nearest stored code reached by dropping trailing characters.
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
    class ImportOrgInfo
    {
        Database db = null;
        string strADPath = "";
        public ImportOrgInfo()
        {
            db = DatabaseFactory.CreateDatabase();

            strADPath = System.Configuration.ConfigurationManager.AppSettings["ADPath"].ToString();
        }

        public void GetOrgBaseInfo()
        {
            using DirectoryEntry entry = new DirectoryEntry(strADPath);
            string strFilter = "(&(objectCategory=organizationalUnit)(objectClass=organizationalUnit))";
            using DirectorySearcher searcher = new DirectorySearcher(entry, strFilter);
            searcher.Sort = new SortOption("name", SortDirection.Ascending);
            using SearchResultCollection resultCol = searcher.FindAll();
            ArrayList listADOrgCode = new ArrayList();
            foreach (SearchResult item in resultCol)
            {                
                // The address is st, l and street joined with no separator, in whatever order the
                // property names are enumerated.
                string strOrgDesc = "";
                string strOrgADR = "";

                foreach (string strPropName in item.Properties.PropertyNames)
                {
                    if (strPropName.ToLower() == "description")
                    {
                        strOrgDesc = item.Properties[strPropName][0].ToString();
                    }

                    if (strPropName.ToLower() == "st")
                        strOrgADR += item.Properties[strPropName][0].ToString();
                    if (strPropName.ToLower() == "l")
                        strOrgADR += item.Properties[strPropName][0].ToString();
                    if (strPropName.ToLower() == "street")
                        strOrgADR += item.Properties[strPropName][0].ToString();
                }

                string strOrgName = item.Properties["name"][0].ToString();
                // Example: a name such as 'AB12 Office' yields 'AB'. A name starting with a digit
                // or a non-ASCII character yields an empty code.
                string strOrgCode = Utility.GetOrgCode(strOrgName);                

                // Even an empty code is added, so a stored row with an empty code survives the
                // deletion pass.
                listADOrgCode.Add(strOrgCode);
                // Existence is decided by code, not name. An OU renamed but keeping its leading
                // letters updates the same row.
                bool bExist = CheckADInDB(strOrgCode);

                if (!bExist)
                {

                    // An OU without a code is never inserted. If a row with an empty code already
                    // exists, the else branch still updates it.
                    if (strOrgCode != "")
                    {
                        DbCommand cmd = db.GetStoredProcCommand("InsertOrg");
                        db.AddInParameter(cmd, "@OrgName", DbType.String, strOrgName);
                        db.AddInParameter(cmd, "@OrgCode", DbType.String, strOrgCode);
                        db.AddInParameter(cmd, "@OrgADR", DbType.String, strOrgADR);
                        db.AddInParameter(cmd, "@OrgDesc", DbType.String, strOrgDesc);


                        db.ExecuteNonQuery(cmd);
                    }
                }
                else
                {
                    DbCommand cmd = db.GetStoredProcCommand("UpdateOrgInfoByCode");

                    db.AddInParameter(cmd, "@OrgName", DbType.String, strOrgName);
                    db.AddInParameter(cmd, "@OrgCode", DbType.String, strOrgCode);
                    db.AddInParameter(cmd, "@OrgADR", DbType.String, strOrgADR);
                    db.AddInParameter(cmd, "@OrgDesc", DbType.String, strOrgDesc);

                    db.ExecuteNonQuery(cmd);
                }
            }

            //check if db org is deleted in AD
            
            CheckOrgExistInADByCode(listADOrgCode);

        }

        /// <summary>
        /// Should run after orgs and users are imported, because it reads stored orgs and looks up
        /// admins by code.
        /// </summary>
        public void UpdateOrgInfo()
        {
            string strOrgEmail = "";
            string strParentOrgID = "";
            long lOrgAdminID = 0;          

            DbCommand cmd = db.GetStoredProcCommand("GetOrgInfoByID");
            // ID 0 is passed, and every row the procedure returns is processed.
            db.AddInParameter(cmd, "@OrgID", DbType.Int64, 0);
            using (IDataReader dr = db.ExecuteReader(cmd))
            {
                while (dr.Read())
                {
                    // Single-letter codes are top level: they get a '0' inserted before the
                    // mailbox suffix and no parent. Longer codes take the suffix directly and look
                    // up a parent.
                    string strOrgCode = dr["OrgCode"].ToString();
                    string strOrgID = dr["OrgID"].ToString();
                    // Stays 0 when the procedure's output is null.
                    lOrgAdminID = GetOrgAdminID(strOrgCode);

                    //find org email
                    strOrgEmail = strOrgCode.Length == 1 ? strOrgCode + "0-qt@corp.example" : strOrgCode + "-qt@corp.example";

                    //find parent org id
                    strParentOrgID = strOrgCode.Length == 1 ? "" : GetParentID(strOrgCode);

                    //update organization info
                    cmd = db.GetStoredProcCommand("UpdateOrgInfo");
                    db.AddInParameter(cmd, "@OrgID", DbType.Int64, strOrgID);
                    // An empty parent ID, from a top-level code or from no ancestor matching, is
                    // stored as 0.
                    db.AddInParameter(cmd, "@ParentID", DbType.Int64, strParentOrgID == ""?0:Convert.ToInt64(strParentOrgID));
                    db.AddInParameter(cmd, "@OrgAdminID", DbType.Int64, lOrgAdminID);
                    db.AddInParameter(cmd, "@Email", DbType.String, strOrgEmail);

                    db.ExecuteNonQuery(cmd);
                }
            }
        }

        /// <summary>
        /// Finds the nearest stored ancestor by dropping the last character and looking that code
        /// up, recursing on the shorter code when no row matches. Example: for 'ABC' it tries 'AB',
        /// then 'A', then the empty code. If none of them match, the call with the empty code takes
        /// the else branch and returns an empty string.
        /// </summary>
        private string GetParentID(string strOrgCode)
        {
            string strParentID = "";
            if (strOrgCode.Length >= 1)
            {
                DbCommand cmd = db.GetStoredProcCommand("GetOrgIDByOrgCode");
                db.AddInParameter(cmd, "@OrgCode", DbType.String, strOrgCode.Substring(0, strOrgCode.Length-1));

                using (IDataReader dr = db.ExecuteReader(cmd))
                {
                    if (dr.Read())
                    {
                        strParentID = dr["OrgID"].ToString();
                    }
                    else
                    {
                        strParentID = GetParentID(strOrgCode.Substring(0, strOrgCode.Length - 1));
                    }

                    dr.Close();
                }
            }
            else
            {
                // Reached only with an empty code, so an empty string is returned.
                strParentID = strOrgCode;
            }

            return strParentID;
        }

        private long GetOrgAdminID(string strOrgCode)
        {
            long lAdminID = 0;

            DbCommand cmd = db.GetStoredProcCommand("GetOrgAdminID");

            db.AddInParameter(cmd, "@OrgCode", DbType.String, strOrgCode);
            db.AddOutParameter(cmd, "@AdminID", DbType.Int64, 4);

            db.ExecuteNonQuery(cmd);

            object objAdminID = cmd.Parameters["@AdminID"].Value;
            // DBNull.ToString() is empty, so a null output leaves the admin ID at 0.
            if (objAdminID.ToString() != "")
                lAdminID = Convert.ToInt64(objAdminID);

            return lAdminID;
        }

        private bool CheckADInDB(string strOrgCode)
        {
            bool bExist = false;

            DbCommand cmd = db.GetStoredProcCommand("CheckOrgADInDB");

            db.AddInParameter(cmd, "@OrgCode", DbType.String, strOrgCode);
            db.AddOutParameter(cmd, "@CheckResult", DbType.Boolean, 1);

            db.ExecuteNonQuery(cmd);

            bExist = Convert.ToBoolean(cmd.Parameters["@CheckResult"].Value);

            return bExist;
        }

        /// <summary>
        /// Deletes each stored org whose code is not in listAD. The match is exact and
        /// case-sensitive.
        /// </summary>
        public bool CheckOrgExistInADByCode(ArrayList listAD)
        {
            bool bExist = false;

            string strOrgCode = "";

            DbCommand cmd = db.GetStoredProcCommand("GetOrgInfoByID");
            // Same ID-0 query as UpdateOrgInfo, read here as the full list of stored orgs.
            db.AddInParameter(cmd, "@OrgID", DbType.String, 0);

            using (IDataReader dr = db.ExecuteReader(cmd))
            {
                while (dr.Read())
                {
                    strOrgCode = dr["OrgCode"].ToString();
                    if (listAD.IndexOf(strOrgCode) == -1)
                    {
                        DeleteOrgByCode(strOrgCode);
                    }
                }
            }

            return bExist;
        }

        public void DeleteOrgByCode(string strOrgCode)
        {
            DbCommand cmd = db.GetStoredProcCommand("DeleteOrgByCode");

            db.AddInParameter(cmd, "@OrgCode", DbType.String, strOrgCode);

            db.ExecuteNonQuery(cmd);
        }
    }
}
