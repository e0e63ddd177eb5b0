/*
 * Drives TorveLix.exe end to end: each test writes CSV input files into a fresh folder and, when
 * given a server, config.txt and oldconfig.txt holding connection strings for the Pastel and
 * PastelOld databases. It then runs the program under mono, feeding menu choices on standard
 * input, and checks the printed output or queries the resulting tables. Every test that needs a
 * database starts its own SqlServerStandIn with both catalogs built from Pastel.sql, so tests
 * share no database state. Inputs give each option followed by an empty line and end with X.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TorveLix.exe run under mono in a working folder of config and CSV files, answering its menu.
    /// </summary>
    public class TorveLixTests
    {
        static readonly string Schema = Path.Combine(Suite.Root, "TorveLix", "sql", "Pastel.sql");

        /// <summary>
        /// Name, content pairs for the files parameter of TorveLix; GLCode.csv holds a row with a
        /// blank code and a quoted description over forty characters, to show the blank row is
        /// skipped and the text cut.
        /// </summary>
        static readonly string[] SegmentFiles =
        {
            "GLCode.csv", "Code,Description\n100,Admin\n,Blank code\n200,\"Health, a description longer than forty characters\"\n",
            "Programme.csv", "Code,Description\nP1,Health\n",
            "Project.csv", "Code,Description\nPR1,Clinic\n",
            "Activities.csv", "Code,Description\n4000,Travel\n",
            "Regions.csv", "Code,Description\nN,North\n"
        };

        static SqlServerStandIn Server()
        {
            // Both catalogs come from the same schema script.
            return new SqlServerStandIn("Pastel=" + Schema, "PastelOld=" + Schema);
        }

        /// <summary>
        /// Runs TorveLix with the given menu input in a new folder holding the files given as name,
        /// content pairs, and config.txt and oldconfig.txt pointed at the server's databases.
        /// </summary>
        static string TorveLix(SqlServerStandIn server, string input, params string[] files)
        {
            string folder = Suite.TempFolder();
            // With a null server no config files are written, which the first test uses to make
            // option 2 fail.
            if (server != null)
            {
                File.WriteAllText(Path.Combine(folder, "config.txt"), server.ConnectionString("Pastel"));
                File.WriteAllText(Path.Combine(folder, "oldconfig.txt"), server.ConnectionString("PastelOld"));
            }
            // files must hold an even count; an odd count puts files[i + 1] out of range.
            for (int i = 0; i < files.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
            }
            return Suite.Run("mono", Suite.Built("TorveLix", "net48", "TorveLix.exe"), folder, input);
        }

        [Fact]
        public void AFailingOptionIsReportedAndTheMenuEndsOnX()
        {
            string output = TorveLix(null, "2\n\nX\n");

            Assert.Contains("There was an error processing option 2: ", output);
            Assert.Contains("config.txt", output);
            // The prompt appears twice, before 2 and before X, so the menu comes back after the
            // failure.
            Assert.Equal(2, Regex.Matches(output, "Please Select an Option:").Count);
            Assert.Contains("Exiting...", output);
        }

        [Fact]
        public void SegmentImportsWriteEachTypeUnderItsSegmentNumber()
        {
            using (SqlServerStandIn server = Server())
            {
                // Options 2 through 6 import GLCode, Programme, Project, Activities and Regions in
                // turn.
                TorveLix(server, "2\n\n3\n\n4\n\n5\n\n6\n\nX\n", SegmentFiles);

                // idSegment counts on across all files while iSegmentNo is 0 for GL codes and 1 to
                // 4 for the other types; the blank-code row is absent and the quoted description
                // is cut to 40 characters.
                Assert.Equal(new[] { "1|0|100|Admin", "2|0|200|Health, a description longer than forty ", "3|1|P1|Health", "4|2|PR1|Clinic", "5|3|4000|Travel", "6|4|N|North" },
                             Suite.Rows(server.ConnectionString("Pastel"), "SELECT idSegment, iSegmentNo, cCode, cDescription FROM [_etblGLSegment] ORDER BY idSegment"));
            }
        }

        [Fact]
        public void BuildArraysMakesAReimportSkipLoadedCodesWhileIdsCountOn()
        {
            using (SqlServerStandIn server = Server())
            {
                // The first run loads code 100 with idSegment 1.
                TorveLix(server, "2\n\nX\n", "GLCode.csv", "Code,Description\n100,Admin\n");
                // Option 1, which the test name calls building arrays, runs before the import so
                // the second run knows 100 is loaded.
                string output = TorveLix(server, "1\n\n2\n\nX\n", "GLCode.csv", "Code,Description\n100,Admin\n300,Finance\n");

                Assert.DoesNotContain("Importing 100", output);
                // 300 gets id 2, right after the 1 already taken by code 100.
                Assert.Equal(new[] { "1|100", "2|300" }, Suite.Rows(server.ConnectionString("Pastel"), "SELECT idSegment, cCode FROM [_etblGLSegment] ORDER BY idSegment"));
            }
        }

        [Fact]
        public void AccountImportJoinsTheSegmentsAndSkipsARowWithAnUnknownCode()
        {
            using (SqlServerStandIn server = Server())
            {
                string[] files = SegmentFiles.Concat(new[] { "Accounts.csv", "Account,Description,Account Type\n100/P1/PR1/4000/S,Unknown region,1\n200/P1/PR1/4000/N,Travel north,2\n" }).ToArray();

                // The unknown region waits for Enter before the next row.
                string output = TorveLix(server, "2\n\n3\n\n4\n\n5\n\n6\n\n1\n\n7\n\n\nX\n", files);

                // The row with region S, not in Regions.csv, is reported and not written.
                Assert.Contains("Invalid Region Code S", output);
                // The segment IDs 2 to 6 are the idSegment values of 200, P1, PR1, 4000 and N;
                // Account keeps the first 14 characters of "200/P1/PR1/4000/N", and
                // cExtDescription joins the five descriptions with "/".
                Assert.Equal(new[] { "200/P1/PR1/4000/N|200/P1/PR1/400|2|3|4|5|6|Health, a description longer than forty /Health/Clinic/Travel/North|2|Travel north" },
                             Suite.Rows(server.ConnectionString("Pastel"), "SELECT Master_Sub_Account, Account, iGLSegment0ID, iGLSegment1ID, iGLSegment2ID, iGLSegment3ID, iGLSegment4ID, cExtDescription, Account_Type, Description FROM Accounts"));
            }
        }

        [Fact]
        public void ProjectLinkImportWorksAfterAFailedImport()
        {
            using (SqlServerStandIn server = Server())
            {
                // GLCode.csv has no Description column, so option 2 fails.
                string output = TorveLix(server, "2\n\n8\n\nX\n",
                                         "GLCode.csv", "Code\n100\n",
                                         "ProjectLink.csv", "Code,Project Name\nL1,A project name that is well over forty characters\n,Blank\nL2,Short\n");

                Assert.Contains("There was an error processing option 2: ", output);
                // Option 8 still runs after the failure: the blank-code row is skipped,
                // ProjectLink runs 1 and 2, and the long name is cut to 40 characters.
                Assert.Equal(new[] { "1|L1|A project name that is well over forty c|True", "2|L2|Short|True" },
                             Suite.Rows(server.ConnectionString("Pastel"), "SELECT ProjectLink, ProjectCode, ProjectName, ActiveProject FROM Project ORDER BY ProjectLink"));
            }
        }

        [Fact]
        public void ClientImportCopiesTheClientsNotYetLoadedWithNewIdsAndZeroBalances()
        {
            using (SqlServerStandIn server = Server())
            {
                const string insert = "INSERT INTO Client (Account, Name, DCBalance, fForeignBalance) VALUES (@p0, @p1, @p2, @p3)";
                Suite.Execute(server.ConnectionString("PastelOld"), insert, "C001", "Acme", 12.5, 3.0);
                Suite.Execute(server.ConnectionString("PastelOld"), insert, "C002", "Bolt", 7.25, 1.0);
                // Pastel already holds C001 and C009, so C002 is the one client not yet loaded.
                Suite.Execute(server.ConnectionString("Pastel"), insert, "C001", "Acme", 12.5, 3.0);
                Suite.Execute(server.ConnectionString("Pastel"), insert, "C009", "Zinc", 4.0, 0.0);

                TorveLix(server, "1\n\n9\n\nX\n");

                // C002 takes DCLink 3 after the existing 1 and 2, and arrives with zero balances
                // while existing rows keep theirs.
                Assert.Equal(new[] { "1|C001|Acme|12.5|3", "2|C009|Zinc|4|0", "3|C002|Bolt|0|0" },
                             Suite.Rows(server.ConnectionString("Pastel"), "SELECT DCLink, Account, Name, DCBalance, fForeignBalance FROM Client ORDER BY DCLink"));
            }
        }
    }
}
