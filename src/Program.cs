/*
 * Polls a SQL Server database on an hourly schedule and forwards each result row as JSON to an
 * HTTP endpoint. Main runs forever: every pass sends a status query, and passes in the 23:00 hour
 * also send the output of the stock inventory procedure. InsertToPGASviaAPI runs a query through
 * QuerySqlAsync, turns each row into a column-name-to-value dictionary and posts it through
 * PostUserDataAsync, one row at a time. Failures at either step are logged or returned as text
 * instead of thrown, so a bad pass does not end the loop.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DatabaseChecker
{
    class Program
    {
        /// <summary>
        /// Evaluated once when the class initializes, and the environment variable takes precedence
        /// over the fallback, so later changes to the environment are not seen.
        /// </summary>
        public static string HospitalConnectionString = Environment.GetEnvironmentVariable("HOSPITAL_CONNECTION_STRING") ?? "Data Source=172.16.153.200; Initial Catalog=homis; User ID=sa; Password=<password>;";
        public static string PostUserDataUrl = Environment.GetEnvironmentVariable("POST_USER_DATA_URL") ?? "https://reporting.example/spmsv2/api/ModuleBuilder/PostUserData";
        private static readonly HttpClient client = new HttpClient();
        static void Main(string[] args)
        {
            DateTime buildDate = GetBuildDate();
            Console.WriteLine("[" + DateTime.Now + "] : IHOMS Inventory Migration Tool v1.0.0.0.1 Started... : [Build Date :" + buildDate + "]");
            while (true)
            {
                DateTime now = DateTime.Now;
                // Drops the seconds so the schedule stays anchored to a whole minute: a pass
                // starting at 14:37:25 gets passStart 14:37:00 and next wakes at 15:37:00.
                DateTime passStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 00);
                DateTime inventoryTime = new DateTime(now.Year, now.Month, now.Day, 23, 00, 00);

                // Wait blocks until every row of the status result has been posted, so the sends
                // of one pass run in sequence.
                InsertToPGASviaAPI("select getdate() 'Date Checked','DRABENEX Migration Tool is Running' 'Status'", "Hospital Management.Migration Tool.Monitoring").Wait();

                // Compares only the hour; the loop starts one pass each hour, so the inventory runs
                // on the pass in the 23:00 hour.
                if (passStart.Hour == inventoryTime.Hour)
                {
                    InsertToPGASviaAPI("exec usp_Phar_StockInventory  0,0,0", "Hospital Management.DRABENEX.Inventory").Wait();
                }

                // Sleep until the same minute of the next hour (again if woken early), and not at all
                // when the sends ran past it
                TimeSpan delay;
                while ((delay = passStart.AddHours(1) - DateTime.Now) > TimeSpan.Zero) Thread.Sleep(delay);
                Console.WriteLine("[" + DateTime.Now + "] Re-Executing Tasks");
            }
        }
        /// <summary>
        /// Returns the last write time of the executing assembly's file, so copying or rewriting
        /// the file changes the reported date.
        /// </summary>
        public static DateTime GetBuildDate()
        {
            string exePath = Assembly.GetExecutingAssembly().Location; // Get the path of the executable
            FileInfo fileInfo = new FileInfo(exePath);
            return fileInfo.LastWriteTime; // Get the last write time (build date)
        }
        public static async Task InsertToPGASviaAPI(String query, string Table)
        {
            Console.WriteLine("[" + DateTime.Now + "] Sending Data to PGAS Server..");
            DataTable dt = await QuerySqlAsync(query);
            // Null means the query failed and QuerySqlAsync has already logged why, while an empty
            // table simply posts nothing.
            if (dt == null)
            {
                return;
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                var dict = new Dictionary<string, object>();

                // Dynamic parsing of the tbl.[column] to create a JSON data
                foreach (DataColumn column in dt.Columns)
                {
                    // Keys are the result's column names, so the JSON shape follows whatever
                    // columns the query or procedure returns.
                    dict.Add(column.ColumnName, row[column]);
                }

                // Serialize the dictionary to JSON string
                string json = JsonConvert.SerializeObject(dict);

                // Call PostUserDataAsync with the constructed JSON string and table name
                string res = await PostUserDataAsync(json, Table, "");
                Console.WriteLine($"[{i + 1} of {dt.Rows.Count}] {res}");
            }
        }

        public static async Task<DataTable> QuerySqlAsync(string query)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(HospitalConnectionString))
                {
                    await connection.OpenAsync();

                    using (SqlCommand command = new SqlCommand(query, connection))
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        DataTable dataTable = new DataTable();
                        // Fill runs synchronously after the asynchronous open, and the connection
                        // is disposed on return, leaving the filled table detached from the
                        // database.
                        adapter.Fill(dataTable);
                        return dataTable;
                    }
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("[" + DateTime.Now + "] Failed to Fetch Data from SQL Server: [" + error.Message + "]!");
                return null;
            }
        }
        private static async Task<string> PostUserDataAsync(string jsonData, string formName, string recordId)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // An empty recordId, as every caller here passes, leaves RecordID with no
                    // value.
                    string apiUrl = $"{PostUserDataUrl}?formname={formName}&RecordID={recordId}";
                    var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await httpClient.PostAsync(apiUrl, content);
                    // A non-success status throws here and lands in the catch below, so callers
                    // get a failure line instead of an exception.
                    response.EnsureSuccessStatusCode();
                    String res = await response.Content.ReadAsStringAsync();
                    // The response body, reported as the new id, is returned inside a log line
                    // together with the posted JSON.
                    String x = "[" + DateTime.Now + "] Data sent to PGAS Server with the new id [" + res + "] : " + jsonData + "!";
                    return x;
                }
            }
            catch (Exception error)
            {
                return "[" + DateTime.Now + "] Failed to Insert Data: [" + error.Message + "] : " + jsonData + "!";
            }
        }

    }  
}
