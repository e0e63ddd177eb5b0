using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ReminderService.exe started by mono-service with its own config, event log folder and database.
    /// </summary>
    public class ReminderServiceTests
    {
        /// <summary>
        /// The appSettings or connectionStrings entry of that key or name.
        /// </summary>
        static XElement Entry(XDocument config, string key)
        {
            // Single throws when no add element matches or when more than one does, such as an
            // appSettings key that is also a connection string name.
            return config.Descendants("add").Single(e => (string)e.Attribute("key") == key || (string)e.Attribute("name") == key);
        }

        static void Set(XDocument config, string key, string attribute, string value)
        {
            Entry(config, key).SetAttributeValue(attribute, value);
        }

        static string LastExecDate(string configFile)
        {
            try
            {
                return (string)Entry(XDocument.Load(configFile), "lastexecdate").Attribute("value");
            }
            catch (Exception)
            {
                // The polling loop calls this while the service may be rewriting the file, so a
                // failed read counts as not yet done instead of failing the test.
                return null; // being written
            }
        }

        [Fact]
        public void TheDailyRunDeletesUnlistedUploadsAndMailsOutstandingTasks()
        {
            using (SqlServerStandIn server = new SqlServerStandIn("DALDARA_Data=" + Path.Combine(Suite.Root, "ReminderService", "sql", "DALDARA_Data.sql")))
            {
                string data = server.ConnectionString("DALDARA_Data");
                string application = "4F31B599-002E-4AC4-B523-BC1D7F1B2973", user = Guid.NewGuid().ToString(), noAddress = Guid.NewGuid().ToString();
                const string userRow = "INSERT INTO aspnet_Users (ApplicationId, UserId, UserName) VALUES (@p0, @p1, @p2)";
                const string membership = "INSERT INTO aspnet_Membership (ApplicationId, UserId, Email, Comment) VALUES (@p0, @p1, @p2, @p3)";
                Suite.Execute(data, userRow, application, user, "alice");
                Suite.Execute(data, membership, application, user, "alice@finance.example", "Alice");
                Suite.Execute(data, userRow, application, noAddress, "bob");
                // bob's empty Email is what the expected line "Unable to send reminder to bob"
                // comes from.
                Suite.Execute(data, membership, application, noAddress, "", "Bob");
                Suite.Execute(data, "INSERT INTO PaymentRequest (Name) VALUES (@p0)", "Acme Supplies");
                const string task = "INSERT INTO Tasks (UserId, Status, AssignDate, DocumentId, DocumentType) VALUES (@p0, @p1, @p2, @p3, @p4)";
                Suite.Execute(data, task, user, "1", DateTime.Today.AddDays(-10), 1, 1);
                Suite.Execute(data, task, user, "1", DateTime.Today.AddDays(-12), 12, 2);
                // Each of the two users has a task, so both reminders are expected in the event
                // log.
                Suite.Execute(data, task, noAddress, "1", DateTime.Today.AddDays(-10), 13, 2);

                string folder = Suite.TempFolder(), uploads = Directory.CreateDirectory(Path.Combine(folder, "Uploads")).FullName, eventLog = Path.Combine(folder, "EventLog");
                string listed = Path.Combine(uploads, "listed.pdf"), unlisted = Path.Combine(uploads, "unlisted.pdf");
                File.WriteAllText(listed, "listed");
                File.WriteAllText(unlisted, "unlisted");
                // Only listed.pdf is registered in TmpAttach, so the run should keep it and delete
                // unlisted.pdf.
                Suite.Execute(data, "INSERT INTO TmpAttach (Path) VALUES (@p0)", listed);

                // The timer ticks a minute after the start and runs only within exectime's hour.
                if (DateTime.Now.Minute == 59)
                {
                    // For example, at 10:59:20 this sleeps 61 - 20 = 41 s, to 11:00:01, so the
                    // exectime written below ("11:00") is in the same hour as the tick a minute
                    // later.
                    Thread.Sleep((61 - DateTime.Now.Second) * 1000);
                }
                File.Copy(Suite.Built("ReminderService", "net48", "ReminderService.exe"), Path.Combine(folder, "ReminderService.exe"));
                string configFile = Path.Combine(folder, "ReminderService.exe.config");
                XDocument config = XDocument.Load(Suite.Built("ReminderService", "net48", "ReminderService.exe.config"));
                Set(config, "exectime", "value", DateTime.Now.ToString("HH:mm"));
                // With yesterday here, the wait below ends only once the service writes today's
                // date.
                Set(config, "lastexecdate", "value", DateTime.Today.AddDays(-1).ToShortDateString());
                Set(config, "TempUploadPath", "value", uploads);
                Set(config, "DALDARA_Data", "connectionString", data);
                config.Save(configFile);

                string lockFile = Path.Combine(folder, "service.lock");
                // mono-service puts the daemon's pid in the -l lock file, which the finally block
                // reads, and uses -d as its directory; the launcher returns once the daemon is
                // started.
                ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + folder + " ReminderService.exe") { UseShellExecute = false, WorkingDirectory = folder };
                // Mono's local event log writes each entry as a file under this folder, which the
                // assertions read back.
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
                Process.Start(start).WaitForExit();
                try
                {
                    Stopwatch waited = Stopwatch.StartNew();
                    // Polls once a second for at most 180 s; the assertion below then reports a
                    // run that never finished.
                    while (LastExecDate(configFile) != DateTime.Today.ToShortDateString() && waited.Elapsed.TotalSeconds < 180)
                    {
                        Thread.Sleep(1000);
                    }

                    Assert.Equal(DateTime.Today.ToShortDateString(), LastExecDate(configFile));
                    Assert.True(File.Exists(listed));
                    Assert.False(File.Exists(unlisted));
                    string events = string.Join("\n", Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
                    Assert.Contains("Cleanup process complete.", events);
                    // Mono has no IIS pickup delivery: the error shows the message reached Send,
                    // and bob's empty address does not stop alice's reminder.
                    Assert.Contains("Unable to send reminder to alice - IIS delivery is not supported", events);
                    Assert.Contains("Unable to send reminder to bob", events);
                    Assert.Contains("Oustanding Check Complete.", events);
                }
                finally
                {
                    // Runs even when an assertion fails, so the daemon does not outlive the test.
                    Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                }
            }
        }
    }
}
