/*
 * Rebuilds the UserGroup membership table from the directory inside one transaction. For each
 * group under ADPath it resolves the stored group ID and enumerates the group's members through
 * the ADSI Members call. Each member's sAMAccountName is mapped to a stored user ID, and the pair
 * is inserted with AddGroupUserInfo inside the transaction. The group and user ID lookups run
 * outside that transaction, so groups and users must already be stored; Program runs the group and
 * user imports first for this reason.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.DirectoryServices;
using System.Collections;
using System.Configuration;

using Microsoft.Practices.EnterpriseLibrary.Data;

namespace ADSyn
{
    class ImportGroupUserInfo
    {
        Database db = null;
        string strADPath = "";
        public ImportGroupUserInfo()
        {
            db = DatabaseFactory.CreateDatabase();

            strADPath = System.Configuration.ConfigurationManager.AppSettings["ADPath"].ToString();
        }

        public void GetGroupUserInfo()
        {
            string strFilter = "(&(objectCategory=group)(objectClass=group))";
            using DirectoryEntry entry = new DirectoryEntry(strADPath);
            using DirectorySearcher searcher = new DirectorySearcher(entry, strFilter);
            searcher.Sort = new SortOption("name", SortDirection.Ascending);
            using SearchResultCollection resultCol = searcher.FindAll();
            using DbConnection conn = db.CreateConnection();
            conn.Open();
            using DbTransaction trans = conn.BeginTransaction();
            // Every membership row is deleted first, so the table holds only what this run
            // inserts. An exception midway rolls the transaction back and leaves the table as it was.
            db.ExecuteNonQuery(trans, CommandType.Text, "delete from UserGroup");

            foreach (SearchResult item in resultCol)
            {                
                string strGroupName = item.Properties["name"][0].ToString();
                long lGroupID = GetGroupIDByName(strGroupName);

                using DirectoryEntry groupEntry = new DirectoryEntry(item.Path);
                // Members returns the native member objects, and each is wrapped in a
                // DirectoryEntry below to read its account name.
                object members = groupEntry.Invoke("Members", null);

                foreach (object member in (IEnumerable)members)
                {
                    using DirectoryEntry memberEntry = new DirectoryEntry(member);
                    string strUserName = memberEntry.Properties["sAMAccountName"][0].ToString();

                    DbCommand cmd = db.GetStoredProcCommand("AddGroupUserInfo");
                    // This lookup runs on its own connection, outside the transaction.
                    db.AddInParameter(cmd, "@UserID", DbType.Int64, Utility.GetUserIDByUserName(strUserName));
                    db.AddInParameter(cmd, "@GroupID", DbType.Int64, lGroupID);

                    db.ExecuteNonQuery(cmd, trans);
                }
            }
            // Nothing from this run, including the delete, is kept until this commit after the
            // last insert.
            trans.Commit();
        }

        private long GetGroupIDByName(string strGroupName)
        {
            long lGroupID = 0;

            DbCommand cmd = db.GetStoredProcCommand("GetGroupIDByName");
            db.AddOutParameter(cmd, "@GroupID", DbType.Int64, 8);
            db.AddInParameter(cmd, "@GroupName", DbType.String, strGroupName);

            db.ExecuteNonQuery(cmd);

            // Throws when the procedure leaves @GroupID null, since Convert.ToInt64 cannot convert
            // DBNull.
            lGroupID = Convert.ToInt64(cmd.Parameters["@GroupID"].Value);

            return lGroupID;
        }
    }
}
