using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Calralio.AsBuilt.Stubs;
using Xunit;

// Settings, the catalog variable and AutoPusher are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calralio.AsBuilt.Tests
{
    internal static class Support
    {
        public static readonly string Root = FindRoot();
        public static readonly string SampleCatalog = Path.Combine(Root, "stubs", "SqlServer", "sample-catalog.json");

        /// <summary>
        /// Runs before any test touches Settings or the catalog.
        /// </summary>
        static Support()
        {
            // Settings live under ApplicationData, which Mono takes from XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
            Environment.SetEnvironmentVariable("ASBUILT_SQL_CATALOG", SampleCatalog);
        }

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "002_CalralioAsBuilt"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return dir;
        }

        public static string NewFolder()
        {
            // A new folder per call, so no two uses share settings or files.
            var dir = Path.Combine(Path.GetTempPath(), "asbuilt-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void UseSample()
        {
            Environment.SetEnvironmentVariable("ASBUILT_SQL_CATALOG", SampleCatalog);
        }

        /// <summary>A copy of the sample catalog, changed by edit, and made the one SMO reads.</summary>
        public static string EditCatalog(string path, Action<Dictionary<string, object>> edit)
        {
            path = path ?? Path.Combine(NewFolder(), "catalog.json");
            var json = new JavaScriptSerializer();
            // With an earlier edit's path, edits build on it; otherwise they start from the
            // sample. JavaScriptSerializer yields dictionaries and ArrayLists, hence the casts
            // below.
            var doc = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(File.Exists(path) ? path : SampleCatalog));
            edit(doc);
            File.WriteAllText(path, json.Serialize(doc));
            Environment.SetEnvironmentVariable("ASBUILT_SQL_CATALOG", path);
            return path;
        }

        public static Dictionary<string, object> Server(Dictionary<string, object> doc, int index = 0)
        {
            return (Dictionary<string, object>)((System.Collections.ArrayList)doc["servers"])[index];
        }

        public static System.Collections.ArrayList List(Dictionary<string, object> o, string key)
        {
            return (System.Collections.ArrayList)o[key];
        }

        public static GitHubStandIn StartGitHub()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var gh = new GitHubStandIn { Out = TextWriter.Null };
            gh.AddOrg("acme");
            // locked is the organization that hasn't approved the app; acme has.
            gh.RestrictedOrg = "locked";
            gh.AddOrg("locked");
            gh.Start(port);
            return gh;
        }

        public static ScriptResult Scripted(params string[] pathsAndContents)
        {
            var r = new ScriptResult();
            // Arguments come as path and content pairs; an odd count throws.
            for (var i = 0; i < pathsAndContents.Length; i += 2)
                r.Files.Add(new ScriptedFile { Path = pathsAndContents[i], Content = pathsAndContents[i + 1] });
            return r;
        }

        public static GitHubClient Client(GitHubStandIn gh, string token = null)
        {
            return new GitHubClient(token ?? gh.Token, "AsBuilt-Tests", gh.ApiUrl);
        }
    }

    /// <summary>asbuilt.exe run under Mono (or directly on Windows), as a user runs it.</summary>
    internal sealed class Cli
    {
        public readonly string Home = Support.NewFolder();
        public int Exit;
        public string Out, Err;

        public Cli Run(string stdin, params string[] args)
        {
            var exe = Path.Combine(Support.Root, "002_CalralioAsBuilt", "bin",
                new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "asbuilt.exe");
            var mono = Environment.OSVersion.Platform == PlatformID.Unix;
            var quoted = new List<string>();
            // Each argument is quoted, with inner quotes escaped.
            foreach (var a in args) quoted.Add("\"" + a.Replace("\"", "\\\"") + "\"");
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + string.Join(" ", quoted))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Its own home keeps settings apart. The catalog is passed on, and token variables are
            // removed so the machine's tokens never reach the run.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Home;
            psi.EnvironmentVariables["ASBUILT_SQL_CATALOG"] = Environment.GetEnvironmentVariable("ASBUILT_SQL_CATALOG");
            psi.EnvironmentVariables.Remove("ASBUILT_TOKEN");
            psi.EnvironmentVariables.Remove("GITHUB_TOKEN");
            using (var p = Process.Start(psi))
            {
                if (stdin != null) p.StandardInput.WriteLine(stdin);
                p.StandardInput.Close();
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // fills and stalls the child.
                var err = p.StandardError.ReadToEndAsync();
                Out = p.StandardOutput.ReadToEnd();
                Err = err.Result;
                p.WaitForExit();
                Exit = p.ExitCode;
            }
            return this;
        }

        /// <summary>Settings the extension's push dialog would have written; here, where GitHub is.</summary>
        public Cli WithSettings(string json)
        {
            // The folder under Home that settings.json is read from.
            var dir = Path.Combine(Home, "Calralio", "AsBuilt");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), json);
            return this;
        }
    }
}
