/*
 * Tests Program by starting two Python scripts from stubs on free loopback ports and pointing
 * Program's two settings at them. StandIns is an xUnit class fixture, so both scripts start once
 * for all ProgramTests and are killed at the end. Two tests call InsertToPGASviaAPI in-process
 * after setting one setting to a bad value, and capture its console output through SendInventory.
 * The third test runs the built program as a child process with a shifted TZ and reads its output
 * line by line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// Console output and the two settings are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatabaseChecker.Tests
{
    // Starts the two stand-ins in stubs/ on free loopback ports.
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Keeps each started Python process so that Dispose can kill it.
        /// </summary>
        private readonly List<Process> running = new List<Process>();
        public readonly string ConnectionString;
        public readonly string ApiUrl;

        public StandIns()
        {
            // Start blocks until its port accepts connections, so both scripts are listening
            // before any test uses these strings.
            ConnectionString = $"Data Source=127.0.0.1,{Start("sql_server.py")}; User ID=sa; Password=stand-in;";
            ApiUrl = $"http://127.0.0.1:{Start("post_user_data_api.py")}/spmsv2/api/ModuleBuilder/PostUserData";
        }

        private int Start(string stub, [CallerFilePath] string here = "")
        {
            // Port 0 lets the OS choose a free port. The listener stops right away so the script
            // can bind that same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // CallerFilePath fills here with this source file's path at compile time, so stubs is
            // found next to the tests folder whatever the working directory is.
            running.Add(Process.Start("python3", $"\"{Path.Combine(Path.GetDirectoryName(here), "..", "stubs", stub)}\" {port}"));
            // Retries every 100 ms. Once tries reaches 100, the when filter stops catching, so
            // after about ten seconds the SocketException escapes and the fixture fails to build.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return port;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose() => running.ForEach(stub => stub.Kill());
    }

    public class ProgramTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        /// <summary>
        /// xUnit creates a new ProgramTests for each test, so this resets both settings before
        /// every test and undoes the overrides that the failure tests make.
        /// </summary>
        public ProgramTests(StandIns standIns)
        {
            this.standIns = standIns;
            Program.HospitalConnectionString = standIns.ConnectionString;
            Program.PostUserDataUrl = standIns.ApiUrl;
        }

        private static string SendInventory()
        {
            var before = Console.Out;
            var output = new StringWriter();
            // Console output is global. The finally block restores it even if the call throws.
            Console.SetOut(output);
            try
            {
                // Wait blocks until the async send finishes, so the writer holds all of its
                // output.
                Program.InsertToPGASviaAPI("exec usp_Phar_StockInventory  0,0,0", "Hospital Management.DRABENEX.Inventory").Wait();
            }
            finally
            {
                Console.SetOut(before);
            }
            return output.ToString();
        }

        [Fact]
        public void StartPrintsBannerThenSendsMonitoringAndInThe2300HourEveryInventoryRow()
        {
            // Etc/GMT-N is N hours ahead of UTC: run the program where the local time is in the 23:00 hour.
            int ahead = (23 - DateTime.UtcNow.Hour + 24) % 24;
            // Etc zones stop at +14, so larger offsets wrap to negative. At 08:00 UTC ahead is 15,
            // which becomes -9. That gives Etc/GMT+9, where the local time is 23:00 on the
            // previous day.
            if (ahead > 14) ahead -= 24;
            string program = typeof(Program).Assembly.Location;
            var start = new ProcessStartInfo("dotnet", $"\"{program}\"") { RedirectStandardOutput = true };
            // Etc names invert the sign: Etc/GMT-13 means 13 hours ahead of UTC.
            start.Environment["TZ"] = ahead >= 0 ? $"Etc/GMT-{ahead}" : $"Etc/GMT+{-ahead}";
            start.Environment["HOSPITAL_CONNECTION_STRING"] = standIns.ConnectionString;
            start.Environment["POST_USER_DATA_URL"] = standIns.ApiUrl;
            var running = Process.Start(start);
            try
            {
                var output = running.StandardOutput;
                // The expected build date is the assembly's UTC write time moved by the same
                // offset as the child's clock.
                Assert.Contains($"Started... : [Build Date :{File.GetLastWriteTimeUtc(program).AddHours(ahead)}]", output.ReadLine());
                Assert.Contains("Sending Data", output.ReadLine());
                Assert.Matches(@"^\[1 of 1\] \[.*\] Data sent to PGAS Server with the new id \[\d+\] : \{""Date Checked"":""[^""]+"",""Status"":""DRABENEX Migration Tool is Running""\}!$", output.ReadLine());
                Assert.Contains("Sending Data", output.ReadLine());
                // Expects exactly three inventory rows, MED-0001 to MED-0003, in order.
                for (int i = 1; i <= 3; i++)
                {
                    Assert.Matches($@"^\[{i} of 3\] \[.*\] Data sent .* new id \[\d+\] : {{""item_code"":""MED-000{i}"",", output.ReadLine());
                }
            }
            finally
            {
                // Ends the child whether or not the assertions pass.
                running.Kill();
            }
        }

        [Fact]
        public void DatabaseFailureIsLoggedAndPostsNothing()
        {
            // Nothing is expected to listen on port 1. Connect Timeout=1 limits the wait to about
            // a second.
            Program.HospitalConnectionString = "Data Source=127.0.0.1,1; User ID=sa; Password=stand-in; Connect Timeout=1;";
            string output = SendInventory();
            Assert.Contains("Failed to Fetch Data from SQL Server: [", output);
            // The absence of a "[1 of" line shows that no row reached the post step.
            Assert.DoesNotContain("[1 of", output);
        }

        [Fact]
        public void RefusedRowsAreLoggedAndTheSendGoesOn()
        {
            // Sends to a path the API script should reject, so every row logs a failure.
            Program.PostUserDataUrl = standIns.ApiUrl + "/Missing";
            string output = SendInventory();
            // All three rows must appear, which shows that one refused row does not stop the rows
            // after it.
            for (int i = 1; i <= 3; i++)
            {
                Assert.Matches($@"\[{i} of 3\] \[.*\] Failed to Insert Data: \[.*\] : {{""item_code"":""MED-000{i}"",", output);
            }
        }
    }
}
