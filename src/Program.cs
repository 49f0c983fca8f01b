/*
 * Runs the whole synchronisation in a fixed order: orgs, users, user org assignment, org details,
 * groups, then memberships. Later steps read IDs stored by earlier ones. Any exception ends the
 * run, prints a failure message and logs only its stack trace.
 */
using System;
using System.DirectoryServices;

namespace ADSyn
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("开始与AD同步……");
                ImportOrgInfo ioi = new ImportOrgInfo();
                ioi.GetOrgBaseInfo();

                ImportUserInfo iui = new ImportUserInfo();
                iui.GetUserBaseInfo();

                iui.UpdateUserInfo();
                ioi.UpdateOrgInfo();

                ImportGroupInfo igi = new ImportGroupInfo();
                igi.GetGroupInfo();

                ImportGroupUserInfo igui = new ImportGroupUserInfo();
                igui.GetGroupUserInfo();

                Console.WriteLine("与AD同步成功！");
            }
            catch (Exception ex)
            {
                Console.WriteLine("与AD同步失败！");
                Utility.WriteLog(ex.StackTrace);
            }
        }
    }
}
