/*
 * Static helpers used by the import classes: an error log beside the executable, the org-code
 * derivation from a name, and three single-value database lookups that each create their own
 * Database from the default configuration.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Data.Common;

using Microsoft.Practices.EnterpriseLibrary.Data;

namespace ADSyn
{
    class Utility
    {
        public static void WriteLog(string strMsg)
        {
            StreamWriter swLog = null;
            // The log file sits in the application's base directory and is appended to on each
            // call.
            string LogPath = AppDomain.CurrentDomain.BaseDirectory + "Log.txt";

            // Any failure while logging is swallowed so logging never throws. The finally block
            // closes the writer whenever it was opened.
            try
            {
                if (!File.Exists(LogPath))
                {
                    swLog = File.CreateText(LogPath);
                }
                else
                {
                    swLog = File.AppendText(LogPath);
                }

                swLog.WriteLine("---------------------------");
                swLog.WriteLine("程序出现异常：" + DateTime.Now);
                swLog.WriteLine(strMsg);
                swLog.WriteLine("---------------------------");
            }
            catch (Exception)
            {
            }
            finally
            {
                if (swLog != null)
                    swLog.Close();
            }
        }


        /// <summary>
        /// Keeps the leading run of ASCII letters (bytes 65–90 and 97–122) and stops at the first
        /// other byte. ASCIIEncoding turns non-ASCII characters into '?', which also ends the code.
        /// Example: 'AB12' gives 'AB', while '12AB' and an empty name both give an empty code.
        /// </summary>
        public static string GetOrgCode(string strOrgName)
        {
            string strOrgCode = "";
            ASCIIEncoding ascii = new ASCIIEncoding();
            byte[] b = ascii.GetBytes(strOrgName);

            for (int i = 0; i < b.Length; i++)
            {
                byte bOne = b[i];
                if (
                        (bOne > 64 && bOne < 91) ||
                        (bOne > 96 && bOne < 123)
                    )
                {
                    strOrgCode += ascii.GetString(b, i, 1);
                }
                else
                {
                    break;
                }
            }

            return strOrgCode;
        }

        public static long GetOrgIDByCode(string strOrgCode)
        {
            long lOrgID = 0;

            Database db = DatabaseFactory.CreateDatabase();
            DbCommand cmd = db.GetStoredProcCommand("GetOrgIDByOrgCode");
            db.AddInParameter(cmd, "@OrgCode", DbType.String, strOrgCode);

            using (IDataReader dr = db.ExecuteReader(cmd))
            {
                if (dr.Read())
                {
                    // Reads the first column of the first row as Int64. With no row, the ID stays
                    // 0.
                    lOrgID = dr.GetInt64(0);
                }
            }

            return lOrgID;
        }

        public static long GetUserIDByRealName(string strRealName)
        {
            long lUserID = 0;

            Database db = DatabaseFactory.CreateDatabase();
            DbCommand cmd = db.GetStoredProcCommand("GetUserIDByRealName");
            db.AddInParameter(cmd, "@RealName", DbType.String, strRealName);
            db.AddOutParameter(cmd, "@UserID", DbType.Int64, 8);
            
            db.ExecuteNonQuery(cmd);

            // Throws when the output comes back null, since Convert.ToInt64 cannot convert DBNull.
            lUserID = Convert.ToInt64(cmd.Parameters["@UserID"].Value);

            return lUserID;
        }

        public static long GetUserIDByUserName(string strUserName)
        {
            long lUserID = 0;

            Database db = DatabaseFactory.CreateDatabase();
            DbCommand cmd = db.GetStoredProcCommand("GetUserIDByUserName");
            db.AddInParameter(cmd, "@UserName", DbType.String, strUserName);
            db.AddOutParameter(cmd, "@UserID", DbType.Int64, 8);

            db.ExecuteNonQuery(cmd);

            // Same as the real-name lookup: a null output makes Convert.ToInt64 throw.
            lUserID = Convert.ToInt64(cmd.Parameters["@UserID"].Value);

            return lUserID;
        }
    }
}
