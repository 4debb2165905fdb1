using System;
using System.IO;
using System.Linq;
using System.Threading;
using Calralio.AsBuilt.Stubs;
using Xunit;

namespace Calralio.AsBuilt.Tests
{
    /// <summary>The automatic pushes: the real package and AutoPusher, in the SSMS stand-in host with SQL01 in Object Explorer.</summary>
    public class AutoPusherTests : IDisposable
    {
        /// <summary>
        /// One host per test run: Start fills SsmsHost's static services and starts a main thread,
        /// while xUnit builds a new instance of this class for each test.
        /// </summary>
        static readonly Lazy<object> Host = new Lazy<object>(() => SsmsHost.Start(typeof(AsBuiltPackage).Assembly, new[] { "SQL01" }));
        readonly GitHubStandIn _gh = Support.StartGitHub();

        public AutoPusherTests()
        {
            Support.UseSample();
            // Forces the Lazy so the package is initialised before any test touches settings or
            // AutoPusher.
            Host.Value.ToString();
            // Saved again for every test because RejectedTokenPausesUntilANewOneIsSaved leaves the
            // token null.
            Settings.SaveToken(_gh.Token);
        }

        public void Dispose() { _gh.Dispose(); }

        void Targets(params string[] targets)
        {
            // A tick still running may have settings.json open for reading; then the write is tried again.
            for (var tries = 1; ; tries++)
                try
                {
                    // Each target is inserted as raw JSON, so callers pass whole objects.
                    File.WriteAllText(Path.Combine(Settings.DataFolder, "settings.json"),
                        "{\"ApiUrl\":\"" + _gh.ApiUrl + "\",\"AutoPushMinutes\":0,\"Targets\":[" + string.Join(",", targets) + "]}");
                    return;
                }
                catch (IOException) when (tries < 50) { Thread.Sleep(100); }
        }

        static string Log { get { return ReadShared(AutoPusher.LogPath); } }

        /// <summary>Reads a file the host appends to, sharing it so an append at that moment is not lost.</summary>
        static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        static string Status(string server, string database)
        {
            var s = AutoPusher.Snapshot().FirstOrDefault(x => x.Server == server && x.Database == database);
            return s == null ? null : s.Status;
        }

        static bool StatusBar(string text)
        {
            lock (SsmsHost.StatusTexts) return SsmsHost.StatusTexts.Any(t => t.Contains(text));
        }

        /// <summary>Ticks (or pushes the one target now) until the condition holds.</summary>
        static void Until(Func<bool> condition, string server = "tick", string database = "tick")
        {
            // Up to 90 s at 300 ms steps is about 300 nudges; the last check after the loop
            // reports the log on failure.
            for (var end = DateTime.Now.AddSeconds(90); DateTime.Now < end; Thread.Sleep(300))
            {
                AutoPusher.PushSoon(server, database);
                if (condition()) return;
            }
            Assert.True(condition(), "timed out; log:\n" + Log);
        }

        [Fact]
        public void PushesEachDueTargetThenFindsItUnchanged()
        {
            // The command is registered while Initialize runs, so it is already in
            // SsmsHost.Commands here.
            Assert.Contains(new System.ComponentModel.Design.CommandID(AsBuiltPackage.CommandSet, AsBuiltPackage.AutoPushWindowCommand), SsmsHost.Commands);
            var sales = "{\"Server\":\"SQL01\",\"Database\":\"Sales\",\"Owner\":\"octo\",\"Repo\":\"auto-db\",\"AutoPush\":true,\"AgentJobs\":[\"Sales nightly cleanup\"]}";
            Targets(sales,
                "{\"Server\":\"SQL01\",\"Owner\":\"octo\",\"Repo\":\"auto-srv\",\"AutoPush\":true}",
                "{\"Server\":\"SQL02\",\"Database\":\"Other\",\"Owner\":\"octo\",\"Repo\":\"other\",\"AutoPush\":true}",
                "{\"Server\":\"SQL01\",\"Database\":\"Archive\",\"Owner\":\"octo\",\"Repo\":\"open\",\"AutoPush\":true}",
                "{\"Server\":\"SQL01\",\"Database\":\"Off\",\"Owner\":\"octo\",\"Repo\":\"off\",\"AutoPush\":false}");
            _gh.AddRepo("octo/open", false, true);
            // Archive must exist in the catalog, so it reaches the public-repository check instead
            // of failing as missing.
            Support.EditCatalog(null, doc => Support.List(Support.Server(doc), "databases").Add(new System.Collections.Generic.Dictionary<string, object> { { "name", "Archive" } }));
            // 13 added for Sales is its 12 database objects plus the one named agent job file.
            Until(() => Log.Contains("SQL01/Sales -> octo/auto-db: pushed to octo/auto-db: 13 added")
                && Log.Contains("SQL01/server objects -> octo/auto-srv: pushed to octo/auto-srv: 13 added")
                && Log.Contains("SQL01/Archive -> octo/open: not pushed: octo/open is public."), "SQL01", "Sales");
            // Only SQL01 is in Object Explorer, so SQL02 has no node and waits.
            Assert.Equal("Waiting: connect to SQL02 in Object Explorer", Status("SQL02", "Other"));
            // A target with AutoPush false has no snapshot row at all.
            Assert.Null(Status("SQL01", "Off"));
            Assert.True(StatusBar(": Sales pushed to octo/auto-db: 13 added"));
            Assert.Contains("AgentJobs/Sales nightly cleanup.sql", _gh.Files("octo/auto-db", "main").Keys);
            Assert.Contains("Logins/sa.sql", _gh.Files("octo/auto-srv", "main").Keys);
            Assert.Equal(new[] { "README.md" }, _gh.Files("octo/open", "main").Keys);

            Until(() => Log.Contains("SQL01/Sales -> octo/auto-db: unchanged since the last push")
                && Log.Contains("SQL01/server objects -> octo/auto-srv: unchanged since the last push"));
            Assert.DoesNotContain("octo/auto-db: failed", Log);

            // The window's Turn off.
            Settings.SetAutoPush("sql01", "SALES", false);
            Assert.Null(Status("SQL01", "Sales"));
            // Turning off Sales leaves the server-objects target, whose Database is null.
            Assert.NotNull(Status("SQL01", null));

            // The same database to a second repository has its own fingerprint, so it is pushed too.
            Targets(sales, sales.Replace("auto-db", "auto-db2"));
            Until(() => Log.Contains("SQL01/Sales -> octo/auto-db2: pushed to octo/auto-db2: 13 added"));
        }

        [Fact]
        public void RejectedTokenPausesUntilANewOneIsSaved()
        {
            Targets("{\"Server\":\"SQL01\",\"Database\":\"Warehouse\",\"Owner\":\"octo\",\"Repo\":\"wh\",\"AutoPush\":true}");
            Settings.SaveToken("revoked");
            Until(() => StatusBar("automatic pushes paused. GitHub rejected the sign-in"), "SQL01", "Warehouse");
            Assert.Contains("SQL01/Warehouse -> octo/wh: failed: GitHub rejected the sign-in (401)", Log);
            Until(() => (Status("SQL01", "Warehouse") ?? "").StartsWith("paused: GitHub rejected the sign-in"), "SQL01", "Warehouse");
            // The 401 is also written to signin.log.
            Assert.Contains("401 during automatic push: github=True", ReadShared(Path.Combine(Settings.DataFolder, "signin.log")));

            Settings.SaveToken(_gh.Token);
            Until(() => Log.Contains("SQL01/Warehouse -> octo/wh: pushed to octo/wh"), "SQL01", "Warehouse");

            Settings.SaveToken(null);
            Until(() => StatusBar("automatic pushes are paused until you sign in to GitHub"), "SQL01", "Warehouse");
        }

        [Fact]
        public void AnotherWindowsLockSkipsThePush()
        {
            Targets("{\"Server\":\"SQL01\",\"Database\":\"Warehouse\",\"Owner\":\"octo\",\"Repo\":\"locked-wh\",\"AutoPush\":true}");
            var dir = Path.Combine(Settings.DataFolder, "locks");
            // Another SSMS window holds the same lock while it pushes this target.
            using (AutoPusher.TryLock(new SavedTarget { Server = "SQL01", Database = "Warehouse", Owner = "octo", Repo = "locked-wh" }))
                Until(() => Log.Contains("SQL01/Warehouse -> octo/locked-wh: skipped: another SSMS window is pushing it"), "SQL01", "Warehouse");
            // Null means the repository was never created while the lock was held.
            Assert.Null(_gh.Files("octo/locked-wh", "main"));
            Until(() => Log.Contains("SQL01/Warehouse -> octo/locked-wh: pushed"), "SQL01", "Warehouse");
            // Once the lock is released, the pushes leave no lock file behind.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
