/*
 * Integration tests that run the built ADSyn program as a separate process against a MariaDB
 * database and an LDAP directory, then read the tables back to check what it wrote. SyncRun
 * empties and seeds the tables and runs the program once. SyncTests shares one such run through a
 * class fixture, while SecondRunTests builds its own runs and may change the directory for a
 * single test. Both test classes sit in the "Database" collection, so xUnit runs them one after
 * the other rather than in parallel, since they reset and read the same tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

using MySqlConnector;
using Xunit;

namespace ADSyn.Tests
{
    /// <summary>
    /// Empties the tables, seeds rows that the sync must update or delete, and runs the built
    /// program once against the hosts that stubs/start-hosts starts.
    /// </summary>
    public class SyncRun
    {
        public static readonly string ProgramDir = AppContext.BaseDirectory;

        /// <summary>
        /// The connection string is the first add element that carries a connectionString attribute
        /// in the program's own config, so the tests and the program use the same database.
        /// </summary>
        static readonly string ConnectionString = XDocument.Load(Path.Combine(ProgramDir, "ADSyn.dll.config"))
            .Descendants("add").Select(e => (string)e.Attribute("connectionString")).First(s => s != null);

        public readonly string Output;

        public SyncRun()
        {
            // The seeded rows give the sync something to change. Org AB exists with stale values
            // and must be updated. Org Z, gone.user, Old Group and the UserGroup row 999/999 match
            // nothing in the directory and must be removed, as the expected rows below show.
            Execute("TRUNCATE org; TRUNCATE user; TRUNCATE `group`; TRUNCATE UserGroup");
            // One named parameter can appear several times in the SQL; @old fills the name,
            // address and description of the AB row.
            Execute("INSERT INTO org (OrgName, OrgCode, OrgADR, OrgDesc) VALUES (@old, @ab, @old, @old), (@old, @gone, '', '')",
                ("@old", "Old"), ("@ab", "AB"), ("@gone", "Z"));
            Execute("INSERT INTO user (UserName, RealName) VALUES (@name, @name)", ("@name", "gone.user"));
            Execute("INSERT INTO `group` (GroupName, GroupDesc) VALUES (@sales, @old), (@gone, @old)",
                ("@sales", "Sales Team"), ("@gone", "Old Group"), ("@old", "Old"));
            Execute("INSERT INTO UserGroup (UserID, GroupID) VALUES (@id, @id)", ("@id", 999));
            // The program runs only after seeding, so each fixture instance holds the output of
            // one run.
            Output = Run(ProgramDir);
        }

        public static string Run(string programDir)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(programDir, "ADSyn.dll")) { RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit; waiting first could block
                // if the program filled the pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                // Parameters bind by name, so the tuples may list them in any order.
                foreach (var parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each row as its values joined by "|".
        /// </summary>
        public static string[] Rows(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    var rows = new List<string>();
                    // string.Join turns a NULL column (DBNull) into an empty string, so a NULL
                    // shows as nothing between bars; for example, ab.li's row ends in
                    // "||||Sales|".
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    return rows.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// The class fixture runs the program once for all the facts in this class.
    /// </summary>
    [Collection("Database")]
    public class SyncTests : IClassFixture<SyncRun>
    {
        readonly SyncRun run;

        public SyncTests(SyncRun run)
        {
            this.run = run;
        }

        [Fact]
        public void Orgs()
        {
            // The output must match exactly, including the "\n" after each message.
            Assert.Equal("开始与AD同步……\n与AD同步成功！\n", run.Output);
            // Only A, AB and ABCD remain: the seeded Z is deleted, and AB keeps its code but takes
            // the directory's name, address and description.
            Assert.Equal(new[]
            {
                "A|A Company|HangzhouZhejiang1 West Lake Road|Head office",
                "AB|AB Sales|NingboZhejiang8 Harbour Street|Sales",
                "ABCD|ABCD East||East region",
            }, SyncRun.Rows("SELECT OrgCode, OrgName, OrgADR, OrgDesc FROM org ORDER BY OrgCode"));
        }

        /// <summary>
        /// The sample holds more users than the directory gives to a search that asks for no pages.
        /// </summary>
        [Fact]
        public void Users()
        {
            // A NULL manager gives a trailing empty field. After a single run ab.li has no
            // manager, a case that SecondRunTests covers.
            Assert.Equal(new[]
            {
                "a.boss|A Boss|a.boss@corp.example|13800000001|0571-1001|General Manager|",
                "ab.chen|AB Chen|ab.chen@corp.example|||Sales Director|a.boss",
                "ab.li|AB Li||||Sales|",
                "ab.wang|AB Wang||||Sales Lead|ab.chen",
                "abcd.zhou|ABCD Zhou||||Regional Manager|ab.chen",
                "q.sun|Q Sun|||||",
            }, SyncRun.Rows("SELECT u.UserName, u.RealName, u.Email, u.Mobile, u.Phone, u.JobTitle, m.UserName " +
                "FROM user u LEFT JOIN user m ON m.UserID = u.ManagerID ORDER BY u.UserName"));
        }

        [Fact]
        public void UsersGetTheOrgOfTheirNamesLeadingLetters()
        {
            // IFNULL falls back to the raw OrgID where no org row matches, so q.sun shows 0.
            Assert.Equal(new[] { "a.boss|A", "ab.chen|AB", "ab.li|AB", "ab.wang|AB", "abcd.zhou|ABCD", "q.sun|0" },
                SyncRun.Rows("SELECT u.UserName, IFNULL(o.OrgCode, u.OrgID) FROM user u LEFT JOIN org o ON o.OrgID = u.OrgID ORDER BY u.UserName"));
        }

        [Fact]
        public void OrgsGetParentAdminAndMailBox()
        {
            // The top-level org A shows ParentID 0. OrgAdminID is joined to a user name, and Email
            // holds the mailbox expected for each code.
            Assert.Equal(new[]
            {
                "A|0|a.boss|A0-qt@corp.example",
                "AB|A|ab.chen|AB-qt@corp.example",
                "ABCD|AB|abcd.zhou|ABCD-qt@corp.example",
            }, SyncRun.Rows("SELECT o.OrgCode, IFNULL(p.OrgCode, o.ParentID), a.UserName, o.Email FROM org o " +
                "LEFT JOIN org p ON p.OrgID = o.ParentID LEFT JOIN user a ON a.UserID = o.OrgAdminID ORDER BY o.OrgCode"));
        }

        [Fact]
        public void Groups()
        {
            // Old Group is gone, and the seeded description "Old" of Sales Team is replaced by the
            // directory's description.
            Assert.Equal(new[] { "Managers|Heads of units", "Sales Team|Everyone in sales" },
                SyncRun.Rows("SELECT GroupName, GroupDesc FROM `group` ORDER BY GroupName"));
        }

        [Fact]
        public void Membership()
        {
            // IFNULL shows raw IDs for rows whose group or user is missing, so the seeded 999/999
            // row would appear here as 999|999 if it survived.
            Assert.Equal(new[]
            {
                "Managers|a.boss", "Managers|ab.chen", "Managers|abcd.zhou",
                "Sales Team|ab.chen", "Sales Team|ab.li", "Sales Team|ab.wang",
            }, SyncRun.Rows("SELECT IFNULL(g.GroupName, ug.GroupID) AS g, IFNULL(u.UserName, ug.UserID) AS u FROM UserGroup ug " +
                "LEFT JOIN `group` g ON g.GroupID = ug.GroupID LEFT JOIN user u ON u.UserID = ug.UserID ORDER BY g, u"));
        }

        [Fact]
        public void FailureIsPrintedAndItsStackTraceAppendedToLog()
        {
            // The program is copied to a temporary directory so that the config edit and the
            // Log.txt there leave the shared ProgramDir untouched.
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in Directory.GetFiles(SyncRun.ProgramDir))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string config = Path.Combine(dir, "ADSyn.dll.config");
            // Pointing the directory port at 1 makes the first directory request fail, and the
            // stack trace check below expects that failure in GetOrgBaseInfo.
            File.WriteAllText(config, File.ReadAllText(config).Replace("localhost:3890", "localhost:1"));
            // A line already in Log.txt shows that the program appends to the log rather than
            // overwriting it.
            File.WriteAllText(Path.Combine(dir, "Log.txt"), "earlier entry\n");

            Assert.Equal("开始与AD同步……\n与AD同步失败！\n", SyncRun.Run(dir));
            string log = File.ReadAllText(Path.Combine(dir, "Log.txt"));
            Assert.StartsWith("earlier entry\n", log);
            Assert.Contains("at ADSyn.ImportOrgInfo.GetOrgBaseInfo()", log);
        }

        [Fact]
        public void OrgCodeIsTheLeadingRunOfAsciiLetters()
        {
            // The code stops at the first non-letter. É is not an ASCII letter, so "Équipe" gives
            // the empty string.
            Assert.Equal("HR", Utility.GetOrgCode("HR2 Team"));
            Assert.Equal("", Utility.GetOrgCode("Équipe"));
        }
    }

    [Collection("Database")]
    public class SecondRunTests
    {
        [Fact]
        public void ManagerSortedAfterTheUserIsResolvedOnTheSecondRunAndNothingElseChanges()
        {
            // This query gives one empty field while ab.li has no manager, because the LEFT JOIN
            // yields NULL.
            const string manager = "SELECT m.UserName FROM user u LEFT JOIN user m ON m.UserID = u.ManagerID WHERE u.UserName = 'ab.li'";
            // Collects every other row, ordered by the first two columns, to show that the second
            // run changes nothing else.
            Func<string[]> rest = () => new[] { "org", "user WHERE UserName <> 'ab.li'", "`group`", "UserGroup" }
                .SelectMany(table => SyncRun.Rows("SELECT * FROM " + table + " ORDER BY 1, 2")).ToArray();

            // Resets the tables, seeds them and runs the program once; the instance itself is not
            // kept.
            new SyncRun();
            Assert.Equal(new[] { "" }, SyncRun.Rows(manager));
            string[] before = rest();

            // A second run without reseeding. ab.wang now exists in user, so ab.li's manager can
            // be resolved.
            SyncRun.Run(SyncRun.ProgramDir);

            Assert.Equal(new[] { "ab.wang" }, SyncRun.Rows(manager));
            Assert.Equal(before, rest());
        }

        [Fact]
        public void MembershipStaysAsItWasWhenAGroupHoldsAMemberWithoutAnAccountName()
        {
            const string contact = "CN=Partner,DC=corp,DC=example";
            const string membership = "SELECT * FROM UserGroup ORDER BY 1, 2";
            new SyncRun();
            string[] before = SyncRun.Rows(membership);

            // Binds as the directory's admin with a password, since the test adds and deletes
            // entries.
            using (var directory = new LdapConnection(new LdapDirectoryIdentifier("localhost", 3890),
                new NetworkCredential("CN=admin,DC=corp,DC=example", "adsyn"), AuthType.Basic))
            {
                directory.SessionOptions.ProtocolVersion = 3;
                // The contact is a person entry with no account name, and it is then added as a
                // member of the Managers group.
                directory.SendRequest(new AddRequest(contact, new DirectoryAttribute("objectClass", "inetOrgPerson", "adEntry"),
                    new DirectoryAttribute("objectCategory", "person"), new DirectoryAttribute("name", "Partner"), new DirectoryAttribute("sn", "Partner")));
                directory.SendRequest(new ModifyRequest("CN=Managers,DC=corp,DC=example", DirectoryAttributeOperation.Add, "member", contact));
                try
                {
                    // The test expects the sync to fail and UserGroup to equal its earlier rows,
                    // so a failed run must leave membership as it was.
                    Assert.Equal("开始与AD同步……\n与AD同步失败！\n", SyncRun.Run(SyncRun.ProgramDir));
                    Assert.Equal(before, SyncRun.Rows(membership));
                }
                finally
                {
                    // The member value and the entry are removed whether or not the asserts pass,
                    // so later runs see the sample directory unchanged.
                    directory.SendRequest(new ModifyRequest("CN=Managers,DC=corp,DC=example", DirectoryAttributeOperation.Delete, "member", contact));
                    directory.SendRequest(new DeleteRequest(contact));
                }
            }
        }
    }
}
