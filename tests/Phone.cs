/*
 * Phone owns a temporary home folder that becomes HOME for each launcher process, so the database
 * and screen.txt live there and persist between runs of the same Phone. Seed writes rows before a
 * run, Run pipes a command script into Launcher.dll and returns its stdout, and Query reads the
 * same database afterwards. Service starts TorveNoService.dll on a loopback port and collects its
 * output lines. Tests in the assembly run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SQLite;
using TorveNo.PRIVOVIO.Core.Schema;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveNo.PRIVOVIO.Tests
{
    /// <summary>
    /// A device with its own home folder: runs the launcher with a script of typed commands and
    /// returns what the screen printed.
    /// </summary>
    public class Phone
    {
        public readonly string Home = Directory.CreateTempSubdirectory("torveno").FullName;
        public string ServiceUrl = "http://127.0.0.1:9/";
        /// <summary>
        /// Read only by Seed: false leaves the AppConfig table empty.
        /// </summary>
        public bool PassCode = true;

        public string Db => Path.Combine(Home, "TorveNo.db");

        /// <summary>
        /// Leaves the device as an earlier session left it: pass code 1234 and these rows stored.
        /// </summary>
        public Phone Seed(params object[] rows)
        {
            // In sqlite-net the second argument is storeDateTimeAsTicks. Query passes the same
            // false, so the dates written here and read there use one format.
            using var db = new SQLiteConnection(Db, false);
            // Seed is meant to be called once per Phone: a second call would add another DBVersion
            // row and another AppConfig row.
            db.CreateTables<DBVersion, AppConfig, Licence, Contact, ScanLog>();
            db.Insert(new DBVersion { Num = 3 });
            if (PassCode) db.Insert(new AppConfig { PassCode = "1234" });
            foreach (object row in rows) db.Insert(row);
            return this;
        }

        /// <summary>
        /// eventId 0 gives a licence with an empty event name and an empty Qualifiers element. Any
        /// other id gets the Leeds event with two qualifiers, Id 1 Undergraduate and Id 2
        /// Postgraduate.
        /// </summary>
        public static Licence Licence(bool selected = true, long eventId = 101, string closes = "2099-12-31")
        {
            return new Licence { Code = "PRV-1001", DeviceId = 7, ContactOrg = "Leeds University", EventId = eventId, EventName = eventId == 0 ? "" : "Leeds higher education exhibition Spring",
                DateOpen = DateTime.Parse("2026-12-01"), DateClose = DateTime.Parse(closes), Selected = selected,
                Qualifiers = eventId == 0 ? "<Qualifiers />" : "<Qualifiers><Item><Id>1</Id><Name>Undergraduate</Name></Item><Item><Id>2</Id><Name>Postgraduate</Name></Item></Qualifiers>" };
        }

        public static Contact Contact(string barcode, string first, string last, bool synced = true, string qualifiers = "")
        {
            return new Contact { DeviceId = 7, BarCode = barcode, FirstName = first, LastName = last, OrgName = "Leeds Grammar", Downloaded = true, Uploaded = synced, Qualifiers = qualifiers, FirstScan = DateTime.Now };
        }

        /// <summary>
        /// Types 1, 2, 3 and 4 into the four code boxes, matching the pass code 1234 that Seed
        /// stores.
        /// </summary>
        public const string Login = "type code1 1\ntype code2 2\ntype code3 3\ntype code4 4\n";

        public string Run(string script, bool offline = false)
        {
            string launcher = Path.Combine(AppContext.BaseDirectory, "Launcher.dll");
            // The offline case wraps dotnet in "unshare -n", which runs it in a new network
            // namespace with no outside network.
            var start = new ProcessStartInfo(offline ? "unshare" : "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            if (offline) start.ArgumentList.Add("-n");
            if (offline) start.ArgumentList.Add("dotnet");
            start.ArgumentList.Add(launcher);
            start.Environment["HOME"] = Home;
            start.Environment["TORVENO_SERVICE_URL"] = ServiceUrl;
            start.Environment["SCREEN_TIMEOUT"] = "15";
            using Process p = Process.Start(start);
            // Reading stdout starts before the script is written, so a full output pipe can't
            // stall the child while input is still pending.
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardInput.Write(script.Replace("\r", ""));
            // Closing stdin ends the script, so Screen.Run returns and the launcher exits.
            p.StandardInput.Close();
            // Waits 180000 ms, that is 3 minutes, and then kills the whole process tree. The
            // output read above then completes with whatever was printed.
            if (!p.WaitForExit(180000)) p.Kill(true);
            string screen = output.Result;
            File.WriteAllText(Path.Combine(Home, "screen.txt"), screen);
            // Any "!! " in the output fails the calling test.
            Assert.DoesNotContain("!! ", screen);
            return screen;
        }

        /// <summary>
        /// Each call opens and disposes its own connection, so f must finish its reads inside, as
        /// First, Count and Single do.
        /// </summary>
        public T Query<T>(Func<SQLiteConnection, T> f)
        {
            using var db = new SQLiteConnection(Db, false);
            return f(db);
        }
    }

    /// <summary>
    /// The TorveNo service stand-in on a free loopback port.
    /// </summary>
    public class Service : IDisposable
    {
        private readonly Process _Process;
        private readonly StringBuilder _Output = new StringBuilder();
        public readonly string Url;

        public Service(string data = null)
        {
            // Port 0 makes the OS choose a free loopback port. It is read and released so the
            // service can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TorveNoService.dll"));
            start.ArgumentList.Add(port.ToString());
            if (data != null)
            {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, data);
                start.ArgumentList.Add(file);
            }
            _Process = Process.Start(start);
            // The handler runs on another thread, hence the lock. It is attached before
            // BeginOutputReadLine, so the first line is not missed.
            _Process.OutputDataReceived += (s, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.BeginOutputReadLine();
            // Waits up to 100 × 100 ms = 10 s for the startup line, and returns even if it never
            // appears.
            for (int i = 0; i < 100 && !Output.Contains("TorveNo service on"); i++) System.Threading.Thread.Sleep(100);
        }

        public string Output { get { lock (_Output) return _Output.ToString(); } }

        /// <summary>
        /// Waits for the text to reach the service's output.
        /// </summary>
        public bool Saw(string text)
        {
            // Polls up to 150 × 100 ms = 15 s. The final check gives the answer either way.
            for (int i = 0; i < 150 && !Output.Contains(text); i++) System.Threading.Thread.Sleep(100);
            return Output.Contains(text);
        }

        public void Dispose()
        {
            _Process.Kill();
        }
    }
}
