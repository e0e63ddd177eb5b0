/*
 * Runs as a Windows service that wakes every minute and, once a day at a configured hour, runs a
 * batch in a fixed order. It first deletes temporary upload files that the database no longer
 * lists. It then loads user names with their email addresses and display text, and finally
 * collects outstanding tasks per user and mails each user an HTML reminder table. The timer, the
 * two user lookup tables and the opened configuration are shared instance state, and OnStart must
 * open the configuration before the first tick reads it. Failures go to the service's event log
 * and do not stop the service.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Collections;

namespace ReminderService
{
    /// <summary>
    /// The ServiceName set in InitializeComponent below matches the name the installer registers.
    /// </summary>
    public class service : ServiceBase
    {
        /// <summary>
        /// Drives timer_Elapsed once a minute. It is switched off while the daily batch runs and
        /// back on when the batch ends, whether it succeeded or failed.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Maps a user name to an email address and is filled by buildUserEmails. It is set to null
        /// when loading fails, which makes timer_Elapsed skip the reminders for that run.
        /// </summary>
        private System.Collections.Hashtable emailTable = new System.Collections.Hashtable();
        /// <summary>
        /// Maps a user name to the membership Comment column, which is used as the display name on
        /// each reminder's recipient address.
        /// </summary>
        private System.Collections.Hashtable emailNameTable = new System.Collections.Hashtable();
        /// <summary>
        /// Opened in OnStart and kept for the life of the service, so that lastexecdate can be
        /// changed and saved back to the executable's config file.
        /// </summary>
        private System.Configuration.Configuration config;
        public service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed);
            // With a one-minute period every minute of the execution hour gets a tick, so the
            // minute test in timer_Elapsed is met at or shortly after exectime.
            timer.Interval = 60000;	// 1 mins (milli seconds)
            timer.Enabled = true;
            
        }
        /// <summary>
        /// An unparsable or missing exectime or lastexecdate makes every tick throw, and each of
        /// those ticks logs an error.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                DateTime dtExecTime;
                int MatchCnt;

                // get execution time for today (need to track minute changes also)
                dtExecTime = DateTime.Parse(config.AppSettings.Settings["exectime"].Value);
                // MatchCnt is positive only when lastexecdate falls before today, so once today's
                // date is saved, further runs are blocked until midnight.
                MatchCnt = (DateTime.Today).Date.CompareTo(DateTime.Parse(config.AppSettings.Settings["lastexecdate"].Value).Date);
                // Only ticks inside the configured hour, from its minute onward, qualify. With
                // exectime 02:30, ticks from 02:30 to 02:59 qualify, but 02:29 and 03:00 do not,
                // so if the service is down for that window, the day is skipped.
                if ((System.DateTime.Now.Hour == dtExecTime.Hour) && (System.DateTime.Now.Minute >= dtExecTime.Minute) && (MatchCnt > 0))
                {
                    timer.Enabled = false;  // stop the timer until we are done with this task
                    
                    // preform cleanup
                    cleanup();

                    // build the user - email table
                    buildUserEmails();

                    // check tasks and send reminders
                    if(emailTable != null)
                        checkOutstandings();

                    // update the last execution date as today and restart the timer
                    config.AppSettings.Settings["lastexecdate"].Value = System.DateTime.Now.ToShortDateString();
                    // Persisting the date is what makes MatchCnt zero for the rest of today; if
                    // Save throws, the catch below restarts the timer and the date set above still
                    // holds in memory, so the task runs again tomorrow and not today.
                    config.Save();
                    timer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // A failure before lastexecdate is changed leaves the saved date as it was, so
                // re-enabling the timer lets the batch try again on the next qualifying minute.
                writeToEventLog("Error Running Task Reminder Service - " + ex.Message, EventLogEntryType.Error);
                timer.Enabled = true;
            }
        }
        
        protected override void OnStop()
        {
            // Stops further ticks, but a run that is already in progress is not interrupted.
            this.timer.Enabled = false;
        }

        /// <summary>
        /// Rebuilds both user tables from the membership tables on every run. Rows are added by
        /// UserName with Hashtable.Add, so a repeated user name throws, and the catch then leaves
        /// emailTable null and the reminders skipped.
        /// </summary>
        private void buildUserEmails()
        {
            System.Data.SqlClient.SqlConnection conn = null;
            try 
	        {
                string strConn = null;
                if(0 < config.ConnectionStrings.ConnectionStrings.Count)
                {
                    strConn = config.ConnectionStrings.ConnectionStrings["DALDARA_Data"].ConnectionString;
                }
                conn = new SqlConnection(strConn);
                // Limits the query to one application id and joins each user to its membership row
                // on both user id and application id.
                string strSQL = "SELECT u.UserName, m.Comment, m.Email from aspnet_Users u, aspnet_Membership m WHERE (u.ApplicationId = '{4F31B599-002E-4AC4-B523-BC1D7F1B2973}') AND " +
                                " (u.UserId = m.UserId) AND (u.ApplicationId = m.ApplicationId)";
                SqlCommand cmd = new SqlCommand(strSQL, conn);
                cmd.CommandType = CommandType.Text;
                conn.Open();
                emailTable = new Hashtable();
                emailNameTable = new Hashtable();
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    emailTable.Add(dr["UserName"], dr["Email"]);
                    emailNameTable.Add(dr["UserName"], dr["Comment"]);
                }
                conn.Close();
	        }
	        catch (Exception ex)
	        {
                // checkOutstandings is skipped when timer_Elapsed sees this null; the next run
                // builds fresh tables.
                emailTable = null;
                writeToEventLog("Unable to build email addresses - " + ex.Message, EventLogEntryType.Error);
	        }
	        finally
	        {
		        // The normal path already closed the connection, so this only closes one left open
		        // by an exception.
		        if(conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
	        }
        }
        /// <summary>
        /// Deletes every file in the TempUploadPath folder whose full path is not a Path value in
        /// TmpAttach. The lookup is an exact, case-sensitive match against the strings
        /// Directory.GetFiles returns, so a stored path written any other way does not protect its
        /// file.
        /// </summary>
        private void cleanup()
        {
            Hashtable activeFilesTable = new Hashtable();
            SqlConnection conn = null;
            try
            {
                string strConn = null;
                if(0 < config.ConnectionStrings.ConnectionStrings.Count)
                {
                    strConn = config.ConnectionStrings.ConnectionStrings["DALDARA_Data"].ConnectionString;
                }
                conn = new SqlConnection(strConn);
                SqlCommand dCmd = new SqlCommand("SELECT Path FROM TmpAttach", conn);
                dCmd.CommandType = CommandType.Text;
                conn.Open();
                SqlDataReader dr = dCmd.ExecuteReader();
                while (dr.Read())
                {
                    // Path is both key and value, and only the key is used. A duplicate Path makes
                    // Add throw, which ends cleanup through the outer catch before any file is
                    // deleted.
                    activeFilesTable.Add(dr["Path"], dr["Path"]);
                }
                conn.Close();
                // Only files directly in the folder are listed; subfolders are not searched.
                string[] files = System.IO.Directory.GetFiles(config.AppSettings.Settings["TempUploadPath"].Value);
                for (int i = 0; i < files.Length; i++)
                {
                    if(!activeFilesTable.ContainsKey(files[i]))
                    {
                        // delete the file
                        try
                        {
                            // A file that cannot be deleted is logged as a warning, and the loop
                            // goes on with the remaining files.
                            System.IO.File.Delete(files[i]);
                        }
                        catch (Exception ex)
                        {
                            writeToEventLog("Unable to delete file " + files[i] + " - " + ex.Message, EventLogEntryType.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeToEventLog("Cleanup error - " + ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                if(conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                // Logged from finally, so this completion entry is written even after an error
                // entry.
                writeToEventLog("Cleanup process complete.", EventLogEntryType.Information);
            }
        }
        /// <summary>
        /// Passes status "1" and a date range to GetTasks and builds one HTML table row per
        /// returned task. It joins the rows into one string per UserId, then mails each user whose
        /// UserId text matches a key in emailTable. Everything is built in memory first, and the
        /// mail goes out only after the connection is closed.
        /// </summary>
        private void checkOutstandings()
        {
            System.Data.SqlClient.SqlConnection conn = null;
            try
            {
                // The cutoff is reminddays plus one day before today. For example, reminddays 5
                // gives -6, so a run on the 20th sets dtCheck to the 14th.
                int days = -(Convert.ToInt32(config.AppSettings.Settings["reminddays"].Value) + 1) ;
                DateTime dtCheck = System.DateTime.Today.AddDays(days);
                string strConn = null;
                if (0 < config.ConnectionStrings.ConnectionStrings.Count)
                {
                    strConn = config.ConnectionStrings.ConnectionStrings["DALDARA_Data"].ConnectionString;
                }
                conn = new SqlConnection(strConn);
                SqlCommand dCmd = new SqlCommand("GetTasks", conn);
                dCmd.CommandType = CommandType.StoredProcedure;
                dCmd.Parameters.Add("@Status", SqlDbType.NVarChar, 3).Value = "1";
                // Dates go to the procedure as short-date strings in the current culture, not as
                // date-typed parameters.
                dCmd.Parameters.Add("@FromDate", SqlDbType.NVarChar, 20).Value = DateTime.Parse("2005/01/01").ToShortDateString();
                dCmd.Parameters.Add("@ToDate", SqlDbType.NVarChar, 20).Value = dtCheck.ToShortDateString();
                conn.Open();
                Hashtable userPendingTasksTable = new Hashtable();   // for creating email

                // prepare dataset
                SqlDataAdapter tasksAdapter = new SqlDataAdapter(dCmd);
                DataSet tasksDataset = new DataSet();
                tasksAdapter.Fill(tasksDataset);
                // Each row holds three cells: the assign date, the document id, and either the
                // payee name (for document type 1) or a fixed text.
                for (int i = 0; i < tasksDataset.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = tasksDataset.Tables[0].Rows[i];
                    // AssignDate is turned into a string and parsed back, so it must parse in the
                    // current culture.
                    string strHTML = "<tr><td>" + DateTime.Parse(Convert.ToString(dr["AssignDate"])).ToShortDateString() + "</td>";
                    strHTML += "<td>" + Convert.ToString(dr["DocumentId"]) + "</td><td>";
                    if (Convert.ToInt32(dr["DocumentType"]) == 1)
                    {
                        // payment request - get information
                        SqlCommand payCmd = new SqlCommand("GetPaymentReqPayee", conn);
                        payCmd.CommandType = CommandType.StoredProcedure;
                        // This lookup reuses the connection the tasks fill left open, and only the
                        // first returned row's Name is used.
                        payCmd.Parameters.Add("@PayReqId", SqlDbType.Int).Value = Convert.ToInt32(dr["DocumentId"]);
                        SqlDataAdapter payAdapter = new SqlDataAdapter(payCmd);
                        DataSet payDataset = new DataSet();
                        payAdapter.Fill(payDataset);
                        if (payDataset.Tables[0].Rows.Count > 0)
                        {
                            strHTML += Convert.ToString(payDataset.Tables[0].Rows[0]["Name"]); 
                        }
                        else
                        {
                            strHTML += "Unable to Determine Payee Name";
                        }
                    }
                    else
                    {
                        strHTML += "Not Applicable";
                    }
                    strHTML += "</td></tr>";
                    // Rows for the same UserId are appended in result order, so each Hashtable
                    // value ends up as one string of concatenated table rows.
                    if (userPendingTasksTable.Contains(dr["UserId"]))
                    {
                        userPendingTasksTable[dr["UserId"]] = userPendingTasksTable[dr["UserId"]] + strHTML;
                    }
                    else
                    {
                        userPendingTasksTable.Add(dr["UserId"], strHTML);
                    }
                }
                conn.Close();

                // send out reminder emails
                SmtpClient smtpClient = new SmtpClient(config.AppSettings.Settings["smtphost"].Value);
                // Messages are placed in the IIS pickup directory for delivery instead of being
                // sent over a direct SMTP connection.
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                MailAddress from = new MailAddress("payments@finance.example", "DALDARA Payment Reminder");
                IDictionaryEnumerator enumerator = userPendingTasksTable.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string key = enumerator.Key.ToString();
                    // Task keys are UserId values turned into strings, while emailTable keys are
                    // user names. A user is mailed only where those strings are equal; any other
                    // user is skipped without a log entry.
                    if (emailTable.Contains(key))
                    {
                        try
                        {
                        // send email to this id
                        MailAddress to = new MailAddress( emailTable[key].ToString() , emailNameTable[key].ToString());
                        MailMessage message = new MailMessage(from, to);
                        message.IsBodyHtml = true;
                        message.Subject = "DALDARA Payments - Outstanding Task Reminder";
                        string tmp = "Hi,<br/>This is to inform that the following tasks have been outstanding for more than " + config.AppSettings.Settings["reminddays"].Value.ToString() + " days:<br/><br/>";
                        tmp += "<table border='1' cellpadding='0' cellspacing='0' width='70%' style='border-color:Black;font-style:Tahoma;font-size:10pt'>";
                        tmp += "<tr style='background-color:DarkGray;font-weight:bold;'>";
                        tmp += "<td style='width:25%;'>Assigned Date</td><td style='width:25%;'>Request Id</td><td style='width:50%;'>Additional Information</td></tr>";
                        // Value holds this user's concatenated rows from the loop above, placed
                        // between the header row and the closing table tag.
                        tmp += enumerator.Value.ToString();
                        tmp += "</table>";
                        tmp += "<br/><br/>Please go to <a href='http://finance.example/WebSite'>DALDARA Finance</a> to complete these tasks";
                         tmp += "<br/><br/>Thank You<br/>DALDARA Finance";
                         message.Body = "<p>" + tmp + "</p>";
                         // Per-user catch so one bad address or failed send does not stop the
                         // reminders to the rest.
                         smtpClient.Send(message);
                        }
                        catch (Exception ex)
                        {
                            writeToEventLog("Unable to send reminder to " + key + " - " + ex.Message, EventLogEntryType.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Because this is caught here, timer_Elapsed still saves today's date afterwards,
                // so reminders not sent before the failure are not retried that day.
                writeToEventLog("Check Outstanding Error - " + ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                writeToEventLog("Oustanding Check Complete.", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Writes through the service's EventLog. If its source is not yet registered, it is first
        /// registered under that log; creating a source normally needs administrative rights, which
        /// the installer's LocalSystem account has.
        /// </summary>
        private void writeToEventLog(string message, EventLogEntryType logType)
        {
            string cmdLog = EventLog.Log;
            string cmdSource = EventLog.Source;
            bool logExists = EventLog.SourceExists(cmdSource);
            if (!logExists)
            {
                EventLog.CreateEventSource(cmdSource, cmdLog);//for Create Eventlog  
            }
            EventLog.WriteEntry(message, logType);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "DALDARA Reminder Service";
        }

        #endregion
    }
}
