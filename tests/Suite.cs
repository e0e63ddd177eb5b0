/*
 * Locates the suite's built outputs relative to this test assembly, runs them as child processes
 * with piped standard input, and reads or writes SQL Server databases through ADO.NET.
 * SqlServerStandIn picks a free loopback port and starts the built SqlServer.dll under dotnet with
 * that port, a new temp folder and the database scripts. Its constructor blocks until the process
 * prints a line starting with "Listening", and ConnectionString then points clients at that port.
 * Tests hold it in a using block so that Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// Runs the suite's built programs as their users do, and reads and writes their databases.
    /// </summary>
    static class Suite
    {
        // This assembly lies in ROOT/tests/bin/CONFIGURATION/net48.
        static readonly DirectoryInfo Output = new DirectoryInfo(Path.GetDirectoryName(typeof(Suite).Assembly.Location));
        /// <summary>
        /// Output is the net48 folder, so four parents up (CONFIGURATION, bin, tests, ROOT) is the
        /// repository root.
        /// </summary>
        public static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;

        public static string Built(string project, string framework, string file)
        {
            // Output.Parent.Name is this assembly's configuration folder, so other projects are
            // found under the same configuration; Built("TorveLix", "net48", "TorveLix.exe") gives
            // ROOT/TorveLix/bin/CONFIGURATION/net48/TorveLix.exe.
            return Path.Combine(Root, project, "bin", Output.Parent.Name, framework, file);
        }

        public static string TempFolder()
        {
            // A GUID in "N" format (32 hex digits) gives each call its own folder, so runs never
            // share files; the folder is created here and not removed.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zallafen-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Runs a program in a folder with the given standard input and returns what it printed.
        /// </summary>
        public static string Run(string file, string arguments, string folder, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // Both streams are read asynchronously before any input is written, so a child
                // that fills one pipe's buffer cannot stall while the other is being drained.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing standard input gives the program end of stream after the last answer.
                process.StandardInput.Close();
                // Waits at most 120000 ms (two minutes); past that the process is killed and a
                // TimeoutException naming the command is thrown.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException(file + " " + arguments + " did not end.");
                }
                // Standard error is appended after all of standard output, not interleaved in the
                // order it was written.
                return output.Result + error.Result;
            }
        }

        /// <summary>
        /// The rows of a query, each as its values joined by "|".
        /// </summary>
        public static List<string> Rows(string connectionString, string sql)
        {
            List<string> rows = new List<string>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlDataReader reader = new SqlCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Values are converted with the invariant culture, so 12.5 is written as
                        // "12.5" on any machine locale.
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Runs a statement whose values are passed as @p0, @p1, ...
        /// </summary>
        public static void Execute(string connectionString, string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameters are named by position, so the first value is @p0; AddWithValue
                    // infers the SQL type from the CLR value, such as a double for 12.5.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// The SQL Server stand-in of stubs/SqlServer on a free port, with databases loaded from scripts
    /// given as DATABASE=SCRIPT.
    /// </summary>
    sealed class SqlServerStandIn : IDisposable
    {
        readonly Process process;
        readonly int port;

        public SqlServerStandIn(params string[] databaseScripts)
        {
            // Binding port 0 lets the operating system choose an unused port; the listener is
            // stopped at once so the server process can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string server = Suite.Built(Path.Combine("stubs", "SqlServer"), "net10.0", "SqlServer.dll");
            // Arguments are the DLL path, the port, a fresh data folder, then every
            // DATABASE=SCRIPT pair separated by spaces.
            process = Process.Start(new ProcessStartInfo("dotnet", server + " " + port + " " + Suite.TempFolder() + " " + string.Join(" ", databaseScripts))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            // Consumes output line by line until the server announces it is listening, so
            // connections made after the constructor returns do not race its startup.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening"))
            {
            }
            // A null line means output ended before any "Listening" line appeared.
            if (line == null)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start.");
            }
        }

        public string ConnectionString(string database)
        {
            // Connects over TCP to the chosen loopback port with SQL authentication; database
            // picks the catalog loaded from its script.
            return "Data Source=127.0.0.1," + port + ";Initial Catalog=" + database + ";User ID=sa;Password=test";
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
