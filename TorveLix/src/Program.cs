/*
 * Runs a console menu that copies reference codes into a SQL Server accounting database, and skips
 * any code that the database already holds. Option 1 reads the existing rows from the database
 * named in config.txt into the shared static list pastelObjects. The import options read CSV
 * files, or a second database named in oldconfig.txt, and insert each row whose code and type are
 * not yet in that list. Each insert takes an explicit id one above the table's current identity
 * and runs while IDENTITY_INSERT is on. Every inserted row is also appended to the list, so later
 * rows and later imports see it. The list starts empty and is filled only by option 1 and by the
 * imports, so option 1 must run before importing; otherwise every code looks new and GL account
 * segment lookups fail.
 */
using System;
using System.IO;
using System.Collections.Generic;
using LumenWorks.Framework.IO.Csv;
using System.Data;
using System.Data.SqlClient;
using ZALLAFEN.Core.Engine.Utilities;

namespace TorveLix
{
    /// <summary>
    /// Holds all state in static members, so the list survives between menu choices for as long as
    /// the process runs.
    /// </summary>
    class Program
    {
        // The master array of pastel objects.
        static List<PastelDataObject> pastelObjects = new List<PastelDataObject>();

        /// <summary>
        /// The starting point for our little applcation.
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Only the exact input "X" sets this; matching is case-sensitive, so "x" or any other
            // text redraws the menu.
            bool finished = false;

            // Loop through our available menu options till we exit.
            while (!finished)
            {
                // Clears the screen each pass, so output from the last option stays visible only
                // until a key is pressed at the prompt below.
                Console.Clear();
                Console.WriteLine("DALDARA Pastel Population");
                Console.WriteLine("=====================");
                Console.WriteLine(string.Empty);
                Console.WriteLine("1. Build Pastel Arrays");
                Console.WriteLine("2. Import GL Codes");
                Console.WriteLine("3. Import Programmes");
                Console.WriteLine("4. Import Projects");
                Console.WriteLine("5. Import Activities");
                Console.WriteLine("6. Import Regions");
                Console.WriteLine("7. Import GL Account");
                Console.WriteLine("8. Import Project Links");
                Console.WriteLine("9. Import Clients");
                Console.WriteLine(string.Empty);
                Console.WriteLine("Please Select an Option:");
                string strSelectedOption = Console.ReadLine();

                // Any exception thrown by an option is caught here, reported, and followed by a
                // wait for Enter, and then the menu loops again, so one failed import does not end
                // the program.
                try
                {
                    // Our menu options
                    switch (strSelectedOption)
                    {
                        // Rebuilds the in-memory list from the database; the duplicate checks in
                        // every import depend on it.
                        case "1":
                            BuildPastelArrays();
                            break;

                        case "2":
                            // The five segment kinds share one importer that differs only in type
                            // and file name; the file names are relative to the working directory.
                            ImportCSVData(PastelDataObject.PastelDataType.GlCode, "GLCode.csv");
                            break;

                        case "3":
                            ImportCSVData(PastelDataObject.PastelDataType.Programme, "Programme.csv");
                            break;

                        case "4":
                            ImportCSVData(PastelDataObject.PastelDataType.Project, "Project.csv");
                            break;

                        case "5":
                            ImportCSVData(PastelDataObject.PastelDataType.Activity, "Activities.csv");
                            break;

                        case "6":
                            ImportCSVData(PastelDataObject.PastelDataType.Region, "Regions.csv");
                            break;

                        case "7":
                            // GL accounts take their own importer because each account row is
                            // checked against the five segment lists before insert.
                            ImportAccountCSVData("Accounts.csv");
                            break;

                        case "8":
                            // Reads codes from a CSV file into the Project table, unlike
                            // ImportProjectLinkData, which copies from the second database.
                            ImportProjectLinkCSVData("ProjectLink.csv");
                            break;

                        case "9":
                            // Client import takes no file; it copies rows from the database named
                            // in oldconfig.txt.
                            ImportClientData();
                            break;

                        case "X":
                            Console.WriteLine("Exiting...");
                            finished = true;
                            break;
                    }

                    // Wait for the user to press a key before looping again.
                    Console.WriteLine("Press any key to continue...");
                    // Input that matches no case also reaches this prompt, so a typo just pauses
                    // and redraws the menu.
                    Console.ReadLine();
                }
                catch (Exception e)
                {
                    // The message includes the raw option text the user typed, so the failing menu
                    // choice can be identified.
                    Console.WriteLine(Utilities.UI.GetError("There was an error processing option " + strSelectedOption, e));
                    Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Build a my master array of Pastel objects.
        /// </summary>
        private static void BuildPastelArrays()
        {
            // Clearing first makes a rebuild replace the list instead of appending, so running
            // option 1 twice does not duplicate entries.
            pastelObjects.Clear();

            // Create our SQL Connection
            using (SqlConnection connection = new SqlConnection(GetConnectionString()))
            {
                Console.WriteLine("Opening Connection...");
                // One connection is opened for all eight queries below and is closed by the using
                // block, even if a query throws part way.
                connection.Open();

                // Seeking GLCodes
                Console.WriteLine("Building GL Code Array...");
                // The five segment types all go through the default branch of GetPastelObjects,
                // which filters _etblGLSegment by segment number.
                GetPastelObjects(connection, PastelDataObject.PastelDataType.GlCode);

                // Seeking Programmes
                Console.WriteLine("Building Programme Array...");
                GetPastelObjects(connection, PastelDataObject.PastelDataType.Programme);

                // Seeking Projects
                Console.WriteLine("Building Project Array...");
                GetPastelObjects(connection, PastelDataObject.PastelDataType.Project);

                // Seeking Activities
                Console.WriteLine("Building Activity Array...");
                GetPastelObjects(connection, PastelDataObject.PastelDataType.Activity);

                // Seeking Regions
                Console.WriteLine("Building Region Array...");
                GetPastelObjects(connection, PastelDataObject.PastelDataType.Region);

                // Seeking Projects
                Console.WriteLine("Building Project Array...");
                // ProjectLink entries come from the Project table, not from _etblGLSegment; the
                // repeated "Project Array" message refers to this second list.
                GetPastelObjects(connection, PastelDataObject.PastelDataType.ProjectLink);

                // Seeking Clients
                Console.WriteLine("Building Client Array...");
                GetPastelObjects(connection, PastelDataObject.PastelDataType.Client);

                // Seeking Accounts
                Console.WriteLine("Building GL Account Array");
                // Accounts are read inline because their columns differ from the other tables;
                // Master_Sub_Account becomes the code, which is the same value
                // ImportAccountCSVData writes and checks against.
                SqlCommand gLAccountCommand = new SqlCommand("SELECT * FROM Accounts", connection);

                using (SqlDataReader reader = gLAccountCommand.ExecuteReader())
                {
                    // Store the results in our data object
                    while (reader.Read())
                    {
                        // Convert.ToString turns a NULL column into an empty string, but
                        // Convert.ToInt32 throws on a NULL AccountLink and so stops the whole
                        // build.
                        PastelDataObject data = new PastelDataObject(Convert.ToInt32(reader["AccountLink"]),
                                                               Convert.ToString(reader["Master_Sub_Account"]),
                                                               Convert.ToString(reader["Description"]),
                                                               PastelDataObject.PastelDataType.GlAccount);
                        pastelObjects.Add(data);
                    }
                }

                // Close our connection
                Console.WriteLine("Closing Connection...");
                // Closes explicitly before the using block disposes; either alone would release
                // the connection.
                connection.Close();
            }
        }

        /// <summary>
        /// Query the Pastel database using an accounting coding type
        /// and store the results in our pastelObject array.
        /// </summary>
        /// <param name="connection">Our SQL connection object</param>
        /// <param name="type">The account coding type</param>
        private static void GetPastelObjects(SqlConnection connection, PastelDataObject.PastelDataType type)
        {
            // Each branch builds its own command and reader; every branch adds its rows to
            // pastelObjects tagged with the requested type.
            SqlCommand command;

            switch (type)
            {
                case PastelDataObject.PastelDataType.ProjectLink:
                    // Every Project row is loaded, active or not, so an inactive project code
                    // still counts as existing during import.
                    command = new SqlCommand("SELECT * FROM [Project]", connection);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PastelDataObject codes = new PastelDataObject(Convert.ToInt32(reader["ProjectLink"]),
                                                                          Convert.ToString(reader["ProjectCode"]),
                                                                          Convert.ToString(reader["ProjectName"]),
                                                                          type);
                            pastelObjects.Add(codes);
                        }
                    }
                    break;
                case PastelDataObject.PastelDataType.Client:
                    // Only the three columns needed for the list are selected here, while
                    // ImportClientData copies every column.
                    command = new SqlCommand("SELECT [DCLink],[Account],[Name] FROM [Client]", connection);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PastelDataObject codes = new PastelDataObject(Convert.ToInt32(reader["DCLink"]),
                                                                          Convert.ToString(reader["Account"]),
                                                                          Convert.ToString(reader["Name"]),
                                                                          type);
                            pastelObjects.Add(codes);
                        }
                    }
                    break;
                default:
                    // GlCode, Programme, Project, Activity and Region all land here; they share
                    // one table and are told apart only by iSegmentNo.
                    command = new SqlCommand("SELECT * FROM [_etblGLSegment] WHERE [iSegmentNo] = @SegmentNo", connection);
                    command.Parameters.Clear();
                    // The enum value is passed through Language.GetEnumInt as the segment number,
                    // so the enum's numbering must match the table's segment numbering.
                    command.Parameters.AddWithValue("@SegmentNo", Language.GetEnumInt<PastelDataObject.PastelDataType>(type));

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PastelDataObject codes = new PastelDataObject(Convert.ToInt32(reader["idSegment"]),
                                                                          Convert.ToString(reader["cCode"]),
                                                                          Convert.ToString(reader["cDescription"]),
                                                                          type);
                            pastelObjects.Add(codes);
                        }
                    }
                    break;
            } 
        }

        /// <summary>
        /// Read the configuration file.
        /// </summary>
        /// <returns></returns>
        private static string GetConnectionString()
        {
            // The whole file content is used verbatim as the connection string, with no trimming
            // or parsing.
            return File.ReadAllText("config.txt");
        }

        /// <summary>
        /// Read the configuration file.
        /// </summary>
        /// <returns></returns>
        private static string GetOldConnectionString()
        {
            // Names the source database that ImportProjectLinkData and ImportClientData read from;
            // config.txt names the target.
            return File.ReadAllText("oldconfig.txt");
        }

        /// <summary>
        /// Purpose:  This method reads a CSV file and insert the data read into pastel accounting.
        /// </summary>
        /// <param name="fileName"></param>
        private static void ImportProjectLinkCSVData(string fileName)
        {            
            // Create our SQL Connection
            using (SqlConnection connection = new SqlConnection(GetConnectionString()))
            {
                connection.Open();

                // Starts from the table's current identity; each inserted row takes the next
                // value, e.g. an identity of 57 gives the new rows ids 58, 59 and so on.
                int id = GetLastId("Project", connection);

                // Turns on IDENTITY_INSERT so that ProjectLink can be given explicit values; SQL
                // Server scopes this to the session and allows it on only one table at a time.
                SqlCommand command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Project] ON", connection);
                command.ExecuteNonQuery();

                // The try begins after the setting is turned on, so the finally block only turns
                // it off once it has actually been turned on.
                try
                {
                    // Create our CSV Reader
                    using (CsvReader csv = new CsvReader(new StreamReader(fileName), true))
                    {
                        while (csv.ReadNextRecord())
                        {
                            string code = Convert.ToString(csv["Code"]);
                            // Rows with a blank or whitespace-only code are skipped without using
                            // up an id.
                            if (!code.Trim().Equals(string.Empty))
                            {
                                string description = csv["Project Name"];

                                // Check if the code does not exists andd insert it if it is not found.
                                PastelDataObject codeExists = pastelObjects.Find(p => p.Code == code && p.Type == PastelDataObject.PastelDataType.ProjectLink);

                                // Matching is exact and untrimmed string equality, so " P01" and
                                // "P01" count as different codes.
                                if (codeExists == null)
                                {
                                    Console.WriteLine("Importing " + code + "...");

                                    // Increment the id
                                    id++;

                                    // A new command is created per row, so the parameters from the
                                    // previous row never carry over.
                                    command = new SqlCommand("INSERT INTO [dbo].[Project] ([ProjectLink], [ProjectCode], [ProjectName], [ActiveProject]) VALUES (@Id, @Code, @Description, @Active)", connection);
                                    command.Parameters.Clear();
                                    command.Parameters.AddWithValue("@Id", id);
                                    command.Parameters.AddWithValue("@Code", code);

                                    // Be sure to make the project active
                                    command.Parameters.AddWithValue("@Active", 1);

                                    // Check for a longer project description than the field allows
                                    if (description.Length > 40)
                                    {
                                        // Keeps only the first 40 characters, e.g. a 55-character
                                        // name is cut to 40 before both the insert and the list
                                        // entry.
                                        description = description.Substring(0, 40);
                                    }

                                    command.Parameters.AddWithValue("@Description", description);
                                    command.ExecuteNonQuery();

                                    // Add our new code to the array
                                    PastelDataObject data = new PastelDataObject(id, code, description, PastelDataObject.PastelDataType.ProjectLink);
                                    // Adding the new entry at once makes a repeated code later in
                                    // the same file be found and skipped.
                                    pastelObjects.Add(data);
                                }
                            }
                        }
                    }

                }
                finally
                {
                    // Turns off IDENTITY_INSERT on the same session so that another table can use
                    // it later; this runs even when a row insert throws.
                    command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Project] OFF", connection);
                    command.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Purpose:  This method reads a CSV file and insert the data read into pastel accounting.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="fileName"></param>
        private static void ImportCSVData(PastelDataObject.PastelDataType type, string fileName)
        {
            // Create our SQL Connection
            using (SqlConnection connection = new SqlConnection(GetConnectionString()))
            {
                connection.Open();

                // All five segment types share the identity of _etblGLSegment, so ids run in one
                // sequence across types.
                int id = GetLastId("_etblGLSegment", connection);

                SqlCommand command = new SqlCommand("SET IDENTITY_INSERT [dbo].[_etblGLSegment] ON", connection);
                command.ExecuteNonQuery();

                try
                {
                    // Create our CSV Reader
                    using (CsvReader csv = new CsvReader(new StreamReader(fileName), true))
                    {
                        while (csv.ReadNextRecord())
                        {
                            string code = Convert.ToString(csv["Code"]);
                            if (!code.Trim().Equals(string.Empty))
                            {
                                string description = csv["Description"];

                                // Check if the code does not exists andd insert it if it is not found.
                                PastelDataObject codeExists = pastelObjects.Find(p => p.Code == code && p.Type == type);

                                // The lookup matches on both code and type, so the same code may
                                // exist once under each segment type.
                                if (codeExists == null)
                                {
                                    Console.WriteLine("Importing " + code + "...");

                                    // Increment the id
                                    id++;

                                    // Writes the segment number along with the code, and that
                                    // number is what GetPastelObjects filters on when rebuilding.
                                    command = new SqlCommand("INSERT INTO [dbo].[_etblGLSegment] ([idSegment], [iSegmentNo], [cCode], [cDescription]) VALUES (@Id, @Type, @Code, @Description)", connection);
                                    command.Parameters.Clear();
                                    command.Parameters.AddWithValue("@Id", id);
                                    // The same enum-to-segment conversion as in GetPastelObjects
                                    // keeps the inserted rows visible to a later rebuild.
                                    command.Parameters.AddWithValue("@Type", Language.GetEnumInt<PastelDataObject.PastelDataType>(type));
                                    command.Parameters.AddWithValue("@Code", code);

                                    // Check for a longer project description than the field allows
                                    if (description.Length > 40)
                                    {
                                        description = description.Substring(0, 40);
                                    }

                                    command.Parameters.AddWithValue("@Description", description);
                                    command.ExecuteNonQuery();

                                    // Add our new code to the array
                                    PastelDataObject data = new PastelDataObject(id, code, description, type);
                                    pastelObjects.Add(data);
                                }
                            }
                        }
                    }

                }
                finally
                {
                    // Runs on the same connection before closing; if the CSV file cannot be
                    // opened, this still resets the setting.
                    command = new SqlCommand("SET IDENTITY_INSERT [dbo].[_etblGLSegment] OFF", connection);
                    command.ExecuteNonQuery();
                    connection.Close();

                }
            }
        }

        /// <summary>
        /// Copies each active project from the second database into the target Project table,
        /// skipping codes already listed under ProjectLink and giving new rows fresh ids.
        /// </summary>
        private static void ImportProjectLinkData()
        {
            // Declared outside the try so that the finally block can inspect it after a failed
            // open or a failed query.
            SqlConnection connection = null;
            try
            {
                // Create our SQL Connection
                connection = new SqlConnection(GetConnectionString());
                connection.Open();

                // Ids are taken from the target table, not the source, so the copied rows get new
                // ProjectLink values.
                int id = GetLastId("Project", connection);

                // Turned on before the source connection opens, so a failure opening oldconfig.txt
                // still reaches the finally block that turns it off.
                SqlCommand command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Project] ON", connection);
                command.ExecuteNonQuery();

                using (SqlConnection oldConnection = new SqlConnection(GetOldConnectionString()))
                {
                    oldConnection.Open();
                    
                    // Only projects flagged active in the source are read, and each is inserted
                    // with ActiveProject set to 1.
                    SqlCommand oldCommand = new SqlCommand("SELECT * FROM Project WHERE [ActiveProject] = 1", oldConnection);

                    using (SqlDataReader reader = oldCommand.ExecuteReader())
                    {                         
                        while (reader.Read())
                        {
                            int oldKey = Convert.ToInt32(reader["ProjectLink"]);
                            string code = Convert.ToString(reader["ProjectCode"]);
                            string description = Convert.ToString(reader["ProjectName"]);

                            // Check if the code does not exists andd insert it if it is not found.
                            PastelDataObject codeExists = pastelObjects.Find(p => p.Code == code && p.Type == PastelDataObject.PastelDataType.ProjectLink);
                                                       
                            // The duplicate check uses the in-memory list, so it depends on option
                            // 1 having loaded the target's Project rows.
                            if (codeExists == null)
                            {
                                Console.WriteLine("Importing " + code + "...");

                                // Increment the id
                                id++;

                                // The description is sent at full length from the source row.
                                command = new SqlCommand("INSERT INTO [dbo].[Project] ([ProjectLink], [ProjectCode], [ProjectName], [ActiveProject]) VALUES (@Id, @Code, @Description, @Active)", connection);

                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@Id", id);
                                command.Parameters.AddWithValue("@Code", code);
                                command.Parameters.AddWithValue("@Description", description);
                                command.Parameters.AddWithValue("@Active", 1);
                                command.ExecuteNonQuery();

                                // Add our new code to the array
                                PastelDataObject data = new PastelDataObject(id, code, description, PastelDataObject.PastelDataType.ProjectLink);
                                // Keeps the list in step with the table, so a repeated source code
                                // in this same run is skipped.
                                pastelObjects.Add(data);
                            }
                        }
                    }
                    // Closing the source while the target is still open leaves the target session
                    // free to turn the setting off in finally.
                    oldConnection.Close();
                }
            }
            finally
            {
                // The state check means the OFF command is sent only when the connection actually
                // opened; if Open threw, nothing is sent.
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    SqlCommand command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Project] OFF", connection);
                    command.ExecuteNonQuery();
                    connection.Close();
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies each client from the second database whose Account code is not yet listed. Every
        /// source column is copied as is, except that DCLink gets a new id and both balances are
        /// set to zero.
        /// </summary>
        private static void ImportClientData()
        {
            SqlConnection connection = null;
            try
            {
                // Create our SQL Connection
                connection = new SqlConnection(GetConnectionString());
                connection.Open();

                // Client ids continue from the target table's current identity, the same way as in
                // the other importers.
                int id = GetLastId("Client", connection);

                // Turned on so that the copied row can carry an explicit DCLink value.
                SqlCommand command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Client] ON", connection);
                command.ExecuteNonQuery();

                using (SqlConnection oldConnection = new SqlConnection(GetOldConnectionString()))
                {
                    oldConnection.Open();
                    
                    // Selects every column, so the insert below is built from whatever columns the
                    // source Client table has.
                    SqlCommand oldCommand = new SqlCommand("SELECT * FROM Client", oldConnection);

                    using (SqlDataReader reader = oldCommand.ExecuteReader())
                    {                         
                        while (reader.Read())
                        {
                            // A fresh dictionary per row keeps columns from the previous client
                            // out of this insert.
                            Dictionary<string, object> valueSet = new Dictionary<string, object>();

                            int oldKey = Convert.ToInt32(reader["DCLink"]);
                            string code = Convert.ToString(reader["Account"]);
                            string description = Convert.ToString(reader["Name"]);

                            // Check if the code does not exists andd insert it if it is not found.
                            PastelDataObject codeExists = pastelObjects.Find(p => p.Code == code && p.Type == PastelDataObject.PastelDataType.Client);
                                                       
                            // Rows whose code is already listed are skipped before any column
                            // values are read.
                            if (codeExists == null)
                            {
                                // Get all the field values and store it in a dictionary collection
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // Column names become both dictionary keys and, below, the
                                    // bracketed column and parameter names.
                                    string name = reader.GetName(i);
                                    object value = reader.GetValue(i);
                                    // Add throws on a repeated key, so a result set with two
                                    // columns of the same name fails this row and ends the import.
                                    valueSet.Add(name, value);
                                }

                                Console.WriteLine("Importing " + code + "...");

                                // Increment the id
                                id++;

                                // Replace the DCLink value with the new Id assigned
                                valueSet["DCLink"] = id;
                                // Setting through the indexer overwrites the copied balance, or
                                // adds the column if the source had none; the new client starts at
                                // zero.
                                valueSet["DCBalance"] = 0;
                                valueSet["fForeignBalance"] = 0;

                                // Builds the column list and value list from one dictionary; with
                                // columns DCLink, Account and Name the text becomes "INSERT
                                // INTO[dbo].[Client]([DCLink],[Account],[Name]) VALUES
                                // (@DCLink,@Account,@Name)".
                                string commandFrag = "INSERT INTO[dbo].[Client](";

                                // j is zero only for the first pair, so commas separate items
                                // without a trailing comma.
                                int j = 0;
                                foreach (KeyValuePair<string, object> pair in valueSet)
                                {
                                    if (j > 0)
                                    {
                                        commandFrag += ",";
                                    }
                                    // Brackets around each column name allow names that are
                                    // keywords.
                                    commandFrag += "[" + pair.Key + "]";
                                    j++;
                                }

                                commandFrag += ") VALUES (";
                                j = 0;
                                // The dictionary is not changed between the loops, so this pass
                                // yields the keys in the same order as the column list.
                                foreach (KeyValuePair<string, object> pair in valueSet)
                                {
                                    if (j > 0)
                                    {
                                        commandFrag += ",";
                                    }
                                    commandFrag += "@" + pair.Key;
                                    j++;
                                }
                                commandFrag += ")";

                                command = new SqlCommand(commandFrag, connection);
                                command.Parameters.Clear();
                                foreach (KeyValuePair<string, object> pair in valueSet)
                                {
                                    // AddWithValue infers the SQL type from each copied value; a
                                    // DBNull read from the source is sent as NULL.
                                    command.Parameters.AddWithValue("@" + pair.Key, pair.Value);
                                }
                                command.ExecuteNonQuery();

                                // Add our new code to the array
                                PastelDataObject data = new PastelDataObject(id, code, description, PastelDataObject.PastelDataType.Client);
                                // Only code, name and the new id are cached; the other copied
                                // columns are not kept in memory.
                                pastelObjects.Add(data);
                            }
                        }
                    }
                    // Releases the source connection before finally runs on the target.
                    oldConnection.Close();
                }
            }
            finally
            {
                // Same guard as in ImportProjectLinkData: OFF and dispose happen only when the
                // target connection reached the open state.
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    SqlCommand command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Client] OFF", connection);
                    command.ExecuteNonQuery();
                    connection.Close();
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Purpose:  This method reads a CSV file and insert the data read into pastel accounting.
        /// </summary>
        /// <param name="fileName"></param>
        private static void ImportAccountCSVData(string fileName)
        {
            // Create our SQL Connection
            using (SqlConnection connection = new SqlConnection(GetConnectionString()))
            {
                // A single connection carries the identity query, the IDENTITY_INSERT setting and
                // every insert, because the setting is per session.
                connection.Open();

                // AccountLink values continue from the Accounts identity.
                int id = GetLastId("Accounts", connection);

                SqlCommand command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Accounts] ON", connection);
                command.ExecuteNonQuery();

                try
                {
                    // Create our CSV Reader
                    using (CsvReader csv = new CsvReader(new StreamReader(fileName), true))
                    {
                        // Each CSV record is one account; "Account", "Description" and "Account
                        // Type" are read by header name.
                        while (csv.ReadNextRecord())
                        {
                            // Get our GL Segment components
                            string[] glSegments;

                            // The account string is expected to hold five slash-separated segment
                            // codes in the order GL code, programme, project, activity, region.
                            string account = Convert.ToString(csv["Account"]);
                            if (!account.Trim().Equals(string.Empty))
                            {
                                string description = csv["Description"];
                                string acctType = csv["Account Type"];

                                // The duplicate check compares against Master_Sub_Account values
                                // loaded by option 1 or inserted earlier in this run.
                                PastelDataObject codeExists = pastelObjects.Find(p => p.Code == account && p.Type == PastelDataObject.PastelDataType.GlAccount);

                                if (codeExists == null)
                                {
                                    Console.WriteLine("Importing " + account + "...");

                                    // Increment the id
                                    id++;

                                    // Several columns are filled with fixed defaults below; only
                                    // the account strings, the type, the description and the five
                                    // segment ids come from the input.
                                    command = new SqlCommand("INSERT INTO [dbo].[Accounts] ([AccountLink], [Master_Sub_Account], [AccountLevel], [Account], [SubAccOfLink], [Dept], [Brch], [Account_Type], [Jr], [Description], [CaseAcc], [ActiveAccount], [dAccountsTimeStamp], [cNextChequeNum], [iGLSegment0ID], [iGLSegment1ID], [iGLSegment2ID], [iGLSegment3ID], [iGLSegment4ID], [iReportCategoryID], [fBankStatementBalance], [cExtDescription], [iTaxTypeINVID], [iTaxTypeCRNID], [iTaxTypeGRVID], [iTaxTypeRTSID], [iAllowICSales], [iAllowICPurchases]) VALUES (@AccountLink, @Master, @Level, @Account, @SubLink, @Dept, @Branch, @AccType, @Jr, @Description, @CaseAcc, @Active, @TimeStamp, @ChequeNum, @Segment0, @Segment1, @Segment2, @Segment3, @Segment4, @ReportCatID, @StatBalance, @ExtDescription, @TaxTypeId, @TaxTypeCrn, @TaxTypeGrv, @TaxTypeRts, @AllowSales, @AllowPurchases)", connection);

                                    command.Parameters.Clear();
                                    // The new AccountLink is the value just incremented above.
                                    command.Parameters.AddWithValue("@AccountLink", id);
                                    // Master_Sub_Account keeps the full account string from the
                                    // CSV, which is also the code stored in the list.
                                    command.Parameters.AddWithValue("@Master", account);
                                    command.Parameters.AddWithValue("@Level", 0);
                                    
                                    string tmpAccount = string.Empty;
                                    // Splitting "1000/01/P1/ACT9/R2" gives five parts; fewer than
                                    // five parts makes a later index throw, and the exception ends
                                    // the import through Main's handler.
                                    glSegments = account.Split('/');
                                    for (int i = 0; i < 3; i++)
                                    {
                                        tmpAccount += glSegments[i];
                                        tmpAccount += "/";
                                    }

                                    // The Account column gets the first three segments plus the
                                    // first three characters of the fourth, e.g. "1000/01/P1/ACT";
                                    // a fourth segment shorter than three characters throws.
                                    tmpAccount += glSegments[3].Substring(0, 3);

                                    command.Parameters.AddWithValue("@Account", tmpAccount);
                                    command.Parameters.AddWithValue("@SubLink", 0);
                                    command.Parameters.AddWithValue("@Dept", string.Empty);
                                    command.Parameters.AddWithValue("@Branch", string.Empty);
                                    // Account_Type is taken straight from the CSV column text.
                                    command.Parameters.AddWithValue("@AccType", acctType);
                                    command.Parameters.AddWithValue("@Jr", "1");
                                    command.Parameters.AddWithValue("@Description", description);
                                    command.Parameters.AddWithValue("@CaseAcc", string.Empty);
                                    command.Parameters.AddWithValue("@Active", 1);
                                    command.Parameters.AddWithValue("@TimeStamp", DBNull.Value);
                                    command.Parameters.AddWithValue("@ChequeNum", string.Empty);

                                    // Do some GL Code Checking
                                    string tmpDescription = string.Empty;
                                    // Each segment code must already be listed under its own type;
                                    // a missing one prints a message and skips the row, and the
                                    // half-built command is dropped because the next row creates a
                                    // new one.
                                    codeExists = pastelObjects.Find(p => p.Code == glSegments[0] && p.Type == PastelDataObject.PastelDataType.GlCode);
                                    if (codeExists == null)
                                    {
                                        Console.WriteLine("Invalid GL Code " + glSegments[0]);
                                        continue;
                                    }
                                    else
                                    {
                                        // The segment column gets the list entry's database id as
                                        // text, not the code.
                                        command.Parameters.AddWithValue("@Segment0", codeExists.Id.ToString());
                                        // The segment descriptions are joined with "/" into the
                                        // extended description, e.g. "Salaries/Admin/Head
                                        // Office/Travel/North".
                                        tmpDescription += codeExists.Description;
                                    }

                                    codeExists = pastelObjects.Find(p => p.Code == glSegments[1] && p.Type == PastelDataObject.PastelDataType.Programme);
                                    if (codeExists == null)
                                    {
                                        Console.WriteLine("Invalid Programme Code " + glSegments[1]);
                                        // From the programme segment onward, the import waits for
                                        // Enter before skipping the row, so each bad code is seen;
                                        // a bad GL code does not pause.
                                        Console.ReadLine();
                                        continue;
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Segment1", codeExists.Id.ToString());
                                        tmpDescription += "/" + codeExists.Description;
                                    }

                                    // Project segments are looked up as type Project, the
                                    // _etblGLSegment entries, not ProjectLink.
                                    codeExists = pastelObjects.Find(p => p.Code == glSegments[2] && p.Type == PastelDataObject.PastelDataType.Project);
                                    if (codeExists == null)
                                    {
                                        Console.WriteLine("Invalid Project Code " + glSegments[2]);
                                        Console.ReadLine();
                                        continue;
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Segment2", codeExists.Id.ToString());
                                        tmpDescription += "/" + codeExists.Description;
                                    }

                                    codeExists = pastelObjects.Find(p => p.Code == glSegments[3] && p.Type == PastelDataObject.PastelDataType.Activity);
                                    if (codeExists == null)
                                    {
                                        Console.WriteLine("Invalid Activity Code " + glSegments[3]);
                                        Console.ReadLine();
                                        continue;
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Segment3", codeExists.Id.ToString());
                                        tmpDescription += "/" + codeExists.Description;
                                    }

                                    // Region is the fifth and last segment; if it passes, all five
                                    // segment parameters are set.
                                    codeExists = pastelObjects.Find(p => p.Code == glSegments[4] && p.Type == PastelDataObject.PastelDataType.Region);
                                    if (codeExists == null)
                                    {
                                        Console.WriteLine("Invalid Region Code " + glSegments[4]);
                                        Console.ReadLine();
                                        continue;
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Segment4", codeExists.Id.ToString());
                                        tmpDescription += "/" + codeExists.Description;
                                    }
                                              
                                    command.Parameters.AddWithValue("@ReportCatID", 0);
                                    command.Parameters.AddWithValue("@StatBalance", DBNull.Value);
                                    // Stores the joined segment descriptions built above.
                                    command.Parameters.AddWithValue("@ExtDescription", tmpDescription);
                                    command.Parameters.AddWithValue("@TaxTypeId", 0);
                                    command.Parameters.AddWithValue("@TaxTypeCrn", 0);
                                    command.Parameters.AddWithValue("@TaxTypeGrv", 0);
                                    command.Parameters.AddWithValue("@TaxTypeRts", 0);
                                    command.Parameters.AddWithValue("@AllowSales", 0);
                                    command.Parameters.AddWithValue("@AllowPurchases", 0);
                                    // This runs only if all five segment lookups succeeded,
                                    // because each failure leaves the loop through continue before
                                    // this point.
                                    command.ExecuteNonQuery();

                                    // Add our new code to the array
                                    PastelDataObject data = new PastelDataObject(id, account, description, PastelDataObject.PastelDataType.GlAccount);
                                    // Caches the account under its full CSV string, so a repeated
                                    // account later in the file is skipped.
                                    pastelObjects.Add(data);
                                }
                            }
                        }

                    }

                }
                finally
                {

                    // Resets IDENTITY_INSERT on the session before closing, even when a row threw
                    // part way through the file.
                    command = new SqlCommand("SET IDENTITY_INSERT [dbo].[Accounts] OFF", connection);
                    command.ExecuteNonQuery();
                    connection.Close();

                }
            }
        }

        /// <summary>
        /// Get the current identity value of a table.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        private static int GetLastId(string tableName, SqlConnection connection)
        {
            // IDENT_CURRENT gives the last identity value issued for the named table; the name is
            // put into the SQL text and comes from literal strings in the callers.
            SqlCommand command = new SqlCommand("SELECT IDENT_CURRENT('" + tableName + "')", connection);
            // A table that does not exist makes IDENT_CURRENT return NULL, and Convert.ToInt32
            // then throws.
            int id = Convert.ToInt32(command.ExecuteScalar());

            // SQL Server returns the seed, here 1, for a table with no identity issued yet, which
            // looks the same as a table whose last id is 1; counting the rows tells the two apart.
            if (id == 1)
            {
                command = new SqlCommand("SELECT COUNT(*) FROM [" + tableName + "]", connection);
                int count = Convert.ToInt32(command.ExecuteScalar());
                // For an empty table the result becomes 0, so the first insert uses 1; for a table
                // holding a single row with id 1, the count is 1 and the next insert uses 2.
                if (count == 0)
                {
                    // If there are no records, reset the identity to 0
                    id = 0;
                }
            }

            return id;
        }
    }

    /// <summary>
    /// One cached database row: its id, its code, its description, and the type of list it belongs
    /// to; imports find entries by code and type.
    /// </summary>
    public class PastelDataObject
    {
        /// <summary>
        /// All four values are set here; the importers and GetPastelObjects always use this
        /// constructor.
        /// </summary>
        public PastelDataObject(int id, string code, string description, PastelDataType type)
        {
            Id = id;
            Code = code;
            Description = description;
            Type = type;
        }

        /// <summary>
        /// All the types available for assignment to a collection
        /// </summary>
        public enum PastelDataType
        {
            /// <summary>
            /// Values 0 to 4 are the segment kinds stored in _etblGLSegment and are passed through
            /// Language.GetEnumInt as iSegmentNo.
            /// </summary>
            GlCode = 0,
            Programme = 1,
            Project = 2,
            Activity = 3,
            Region = 4,
            /// <summary>
            /// Tags entries read from the Accounts table; it is never used as a segment number.
            /// </summary>
            GlAccount = 5,
            /// <summary>
            /// Tags rows of the Project table, which are kept separate from Project (2), the
            /// segment entries.
            /// </summary>
            ProjectLink = 6,
            /// <summary>
            /// Tags rows of the Client table, keyed by the Account column as the code.
            /// </summary>
            Client = 7
        };

        /// <summary>
        /// Gets or sets the id of the object.
        /// </summary>
        /// <value>The id.</value>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the code of the object.
        /// </summary>
        /// <value>The code.</value>
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the description of the object.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the type of the object.
        /// </summary>
        /// <value>The type.</value>
        public PastelDataType Type { get; set; }

        /// <summary>
        /// Sets the type int.
        /// </summary>
        /// <value>The type int.</value>
        public int TypeInt
        {
            // Write-only: it assigns Type from an int through Language.GetEnum, and there is no
            // getter, so read Type instead.
            set
            {
                Type = Language.GetEnum<PastelDataType>(value);
            }
        }
    }
}
