/*
 * Runs the automatic pushes in the background. A one-minute thread-pool timer, and any PushSoon
 * request, call Tick. Tick lets only one run go at a time and hands off to RunDueAsync, which
 * picks the targets that are due. For each one it finds Object Explorer's connection on the UI
 * thread, then fingerprints and pushes off that thread in RunOneAsync or RunServerAsync.
 * Per-target state lives in _states under _gate, and the status window reads copies of it through
 * Snapshot. Every result is written to a size-capped log file in the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Calralio.AsBuilt
{
    // Pushes each chosen database on a timer, on SSMS's own connection.
    //
    // No service, no startup task and no second SQL login: the timer runs while SSMS is
    // open, and the connection it uses is the one Object Explorer already has.
    //
    // A run commits only when the schema changed (ChangeFingerprint). A full run happens
    // every FullRunEvery regardless.
    internal static class AutoPusher
    {
        /// <summary>
        /// Forces a push even when the fingerprint matches. For example, with the last full run at
        /// 10:00, a due check at 14:00 or later pushes whether or not anything changed.
        /// </summary>
        private static readonly TimeSpan FullRunEvery = TimeSpan.FromHours(4);

        /// <summary>
        /// The status shown for every due target once the current token is known to be refused.
        /// </summary>
        private const string SignInAgain = "paused: GitHub rejected the sign-in. Sign in again from Tools > AsBuilt";

        /// <summary>
        /// Null until Start runs; Tick does nothing while it is null.
        /// </summary>
        private static AsyncPackage _package;
        /// <summary>
        /// Fires one minute after Start and then every minute. That only decides how often due
        /// targets are checked; the user's interval is applied per target in RunDueAsync.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// 0 when idle and 1 while a run is in progress. It is only changed through Interlocked,
        /// because timer callbacks and PushSoon can call Tick on different threads at once.
        /// </summary>
        private static int _busy;

        // Per saved target (database and repository), in memory. Lost on a restart, which only
        // costs one longer run.
        private static readonly Dictionary<string, AutoPushState> _states =
            new Dictionary<string, AutoPushState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _states and every field of each AutoPushState, which the timer run, PushSoon and
        /// the status window all touch from different threads.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// A separate lock, so that writing the log never waits on the state lock.
        /// </summary>
        private static readonly object _logGate = new object();

        // A token GitHub has refused. Asking again gets it refused again, and quicker, so
        // the timer stops until the user enters a new one.
        private static volatile string _rejectedToken;

        /// <summary>
        /// Has to run before any tick can do work. Disposing the package disposes the timer, and
        /// Tick also checks the disposal token.
        /// </summary>
        public static void Start(AsyncPackage package)
        {
            _package = package;
            _timer = new Timer(delegate { Tick(); }, null,
                TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            package.DisposalToken.Register(delegate
            {
                try { _timer.Dispose(); }
                catch { }
            });
        }

        // ---------------------------------------------------------------------
        // The status window reads what the timer is doing.
        // ---------------------------------------------------------------------

        public static List<AutoPushState> Snapshot()
        {
            // Each state is copied under the lock, so the window gets a consistent snapshot while
            // the timer keeps changing the live object. StateFor also creates state for targets
            // not seen before.
            var rows = new List<AutoPushState>();
            foreach (SavedTarget t in Settings.AllTargets())
            {
                if (!t.AutoPush) continue;
                AutoPushState s = StateFor(t);
                lock (_gate)
                {
                    rows.Add(new AutoPushState
                    {
                        Server = s.Server, Database = s.Database, Repo = s.Repo,
                        LastAttempt = s.LastAttempt, Status = s.Status
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Flags only states that already exist. A target with no state yet gets one with no
        /// LastAttempt, which RunDueAsync treats as due anyway.
        /// </summary>
        public static void PushSoon(string server, string database)
        {
            lock (_gate)
            {
                // Every saved target of this database, whichever repository it goes to.
                foreach (AutoPushState s in _states.Values)
                {
                    // Key lowercases both parts, so names that differ only in case still match.
                    if (Key(s.Server, s.Database) != Key(server, database)) continue;
                    s.PushNow = true;
                    // Looking again is then forced, whatever the record says.
                    s.LastFingerprint = null;
                }
            }
            // When a run is already in progress, this Tick returns at the _busy check and the flag
            // waits for a later timer tick.
            ThreadPool.QueueUserWorkItem(delegate { Tick(); });
        }

        private static void Tick()
        {
            if (_package == null || _package.DisposalToken.IsCancellationRequested) return;
            // Exchange returns the old value, so only the caller that sees 0 goes on. The finally
            // block below puts it back to 0, even after an exception.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            _package.JoinableTaskFactory.RunAsync(async delegate
            {
                try
                {
                    await RunDueAsync();
                }
                catch (Exception ex)
                {
                    // Failures of the whole run are logged and never reach the timer thread.
                    Log("tick failed: " + Innermost(ex));
                }
                finally
                {
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
        }

        /// <summary>
        /// Picks the due targets and pushes them one at a time. With a 15-minute interval and the
        /// last attempt at 10:00, a check at 10:14 skips the target and one at 10:15 or later runs
        /// it.
        /// </summary>
        private static async Task RunDueAsync()
        {
            var saved = Settings.AllTargets().FindAll(delegate(SavedTarget t) { return t.AutoPush; });
            if (saved.Count == 0) return;

            TimeSpan interval = TimeSpan.FromMinutes(Settings.AutoPushMinutes);
            DateTime now = DateTime.Now;

            var due = new List<SavedTarget>();
            foreach (SavedTarget t in saved)
            {
                AutoPushState s = StateFor(t);
                lock (_gate)
                {
                    // A null LastAttempt means the target hasn't been tried since the process
                    // started.
                    if (s.PushNow || s.LastAttempt == null
                        || now - s.LastAttempt.Value >= interval)
                        due.Add(t);
                }
            }
            if (due.Count == 0) return;

            // Without a token there is nothing to push with. Say so once instead of
            // failing on every database.
            if (!Settings.HasToken())
            {
                await StatusAsync("AsBuilt: automatic pushes are paused until you sign in to GitHub (Tools > AsBuilt)");
                return;
            }
            string token = Settings.LoadToken();
            // A refused token stays refused only while it is the stored one. Once a new token is
            // saved it no longer equals _rejectedToken, so pushes resume.
            if (token != null && token == _rejectedToken)
            {
                foreach (SavedTarget t in due)
                    lock (_gate) StateFor(t).Status = SignInAgain;
                return;
            }

            foreach (SavedTarget t in due)
            {
                if (_package.DisposalToken.IsCancellationRequested) return;
                AutoPushState s = StateFor(t);

                // _rejectedToken can be set part way through this loop by RunOneAsync, when GitHub
                // refuses the sign-in for an earlier target.
                if (_rejectedToken != null && _rejectedToken == token)
                {
                    // The whole run said no, so it is not worth trying the next database too.
                    lock (_gate) s.Status = SignInAgain;
                    continue;
                }

                // FindConnection needs the UI thread, where Object Explorer's services live.
                await _package.JoinableTaskFactory.SwitchToMainThreadAsync(_package.DisposalToken);
                SqlConnectionInfo connection = FindConnection(t.Server);
                if (connection == null)
                {
                    lock (_gate) s.Status = "Waiting: connect to " + t.Server + " in Object Explorer";
                    continue;
                }

                // A null database name tells the scripting code that this target is the server
                // itself.
                var selection = new SelectedDatabase
                {
                    ServerName = t.Server,
                    DatabaseName = t.IsServer ? null : t.Database,
                    Connection = connection
                };

                lock (_gate)
                {
                    // The attempt is stamped before the push, so a target that keeps failing waits
                    // a full interval before it is tried again, not just a minute.
                    s.LastAttempt = DateTime.Now;
                    s.Status = "Pushing...";
                }

                // The status gets the local short time, for example "pushed to org/repo: ...
                // (14:05)".
                String result = await Task.Run(() => RunOneAsync(t, s, selection));
                lock (_gate) s.Status = result + " (" + DateTime.Now.ToString("t") + ")";
                Log(t.Server + "/" + Label(t) + " -> " + t.Owner + "/" + t.Repo + ": " + result);

                // Once the token is refused, the status bar shows the sign-in message instead of
                // this target's result.
                if (_rejectedToken != null && _rejectedToken == token)
                    await StatusAsync("AsBuilt: automatic pushes paused. GitHub rejected the sign-in; sign in again from Tools > AsBuilt");
                else
                    await StatusAsync("AsBuilt " + DateTime.Now.ToString("t") + ": " + Label(t) + " " + result);
            }
        }

        // One database. Runs off the main thread: SMO blocks while it reads the database,
        // and that could otherwise freeze every query window in SSMS.
        private static async Task<string> RunOneAsync(SavedTarget t, AutoPushState s,
            SelectedDatabase selection)
        {
            // Null means another process already holds this target's lock file, so the same push
            // isn't run twice at once.
            FileStream lockFile = TryLock(t);
            if (lockFile == null) return "skipped: another SSMS window is pushing it";
            try
            {
                ScriptSettings scripting = Settings.CurrentScriptSettings();

                bool force;
                // A manual request, a first run since startup, or four hours since the last full
                // run each skip the unchanged check.
                lock (_gate) force = s.PushNow || s.LastFullRun == null
                    || DateTime.Now - s.LastFullRun.Value >= FullRunEvery;

                if (t.IsServer) return await RunServerAsync(t, s, selection, force);

                string fingerprint = Fingerprint(selection, scripting, t.AgentJobs);
                // "?" means the check itself failed; push then rather than call it unchanged.
                if (!force && fingerprint.IndexOf('?') < 0)
                {
                    // Returns without pushing. LastAttempt is already stamped, so the target is
                    // next checked one interval later.
                    lock (_gate)
                        if (fingerprint == s.LastFingerprint)
                            return "unchanged since the last push";
                }

                // SQL Server Agent jobs are on GitHub separately from the database scripts, so
                // pushing the whole database would delete those files. Script them with the jobs
                // when the managed set has any; with no managed set (or when scripting them
                // fails) the database push marks the Agent folder as one it does not manage,
                // so nothing there is removed.
                JobScriptResult jobs = null;
                // A null job list means no managed set. An empty list keeps jobsManaged true with
                // jobs left null, so the push neither adds job scripts nor marks the Agent folder
                // as unmanaged.
                bool jobsManaged = t.AgentJobs != null;
                if (jobsManaged && t.AgentJobs.Count > 0)
                {
                    try { jobs = PushCommand.ScriptAgentJobs(selection, t.AgentJobs); }
                    catch { jobsManaged = false; }
                }

                // Visibly a timer, so nobody mistakes it for a push they did by hand.
                var push = new PushTarget
                {
                    Owner = t.Owner,
                    Repo = t.Repo,
                    Branch = String.IsNullOrEmpty(t.Branch) ? Settings.DefaultBranch : t.Branch,
                    Folder = t.Folder ?? "",
                    CommitMessage = "Automatic push from SSMS: " + PushRunner.DefaultCommitMessage(t.Server, t.Database),
                    Description = "Schema of " + t.Database + ", pushed by AsBuilt",
                    AllowPublicRepo = false,
                    AllowMixedRepo = t.MixedRepoAllowedFor(t.Owner, t.Repo)
                };

                // The scripting lambda runs inside the push with its cancellation token. The job
                // scripts made earlier are merged into its result there.
                PushResult result = await PushRunner.RunAsync(
                    new GitHubClient(Settings.LoadToken(), "AsBuilt-SSMS/1.0", Settings.ApiUrl),
                    push,
                    cancel =>
                    {
                        ScriptResult r = PushCommand.ScriptDatabase(selection, scripting, null, cancel);
                        if (!jobsManaged) r.UnmanagedFolders.Add("AgentJobs");
                        else if (jobs != null) AgentJobScripter.AddTo(r, jobs, false);
                        return r;
                    },
                    null,
                    _package.DisposalToken,
                    false);

                // Only reached after the push returns, so a failed push leaves LastFingerprint and
                // LastFullRun as they were.
                lock (_gate)
                {
                    s.LastFingerprint = fingerprint;
                    s.LastFullRun = DateTime.Now;
                    s.PushNow = false;
                }

                string where = " to " + t.Owner + "/" + t.Repo;
                // For example, a push with 3 skipped objects ends with ", 3 object(s) skipped".
                string problems = result.Skipped.Count > 0
                    ? ", " + result.Skipped.Count + " object(s) skipped" : "";
                return result.NoChanges ? "up to date" + where + problems
                    : "pushed" + where + ": " + result.Summary() + problems;
            }
            catch (PublicRepoException)
            {
                return "not pushed: " + t.Owner + "/" + t.Repo + " is public. Automatic pushes"
                    + " only go to private repositories";
            }
            catch (OperationCanceledException)
            {
                return "cancelled";
            }
            catch (Exception ex)
            {
                var githubFault = ex as GitHubException;
                // Remembering the refused token makes RunDueAsync mark the remaining targets
                // instead of asking GitHub again with it.
                if (githubFault != null && githubFault.IsBadCredentials)
                    _rejectedToken = Settings.LoadToken();
                if (githubFault != null && githubFault.Status == 401)
                    Settings.LogSignIn("401 during automatic push: github=" + githubFault.FromGitHub
                        + " id=" + (githubFault.RequestId ?? "-")
                        + " message=" + (githubFault.ApiMessage ?? "-"));

                // GitHub and refused-push messages are already written for the user. Any other
                // exception is reduced to its innermost message.
                var text = (ex is GitHubException || ex is PushRefusedException) ? ex.Message
                    : Innermost(ex);
                return "failed: " + OneLine(text);
            }
            finally
            {
                // Disposing the stream deletes the lock file. PushNow is cleared whatever the
                // outcome (unchanged, failed or cancelled), so each manual request is used once.
                lockFile.Dispose();
                lock (_gate) s.PushNow = false;
            }
        }

        /// <summary>
        /// The server-level version of the database path. A failed fingerprint becomes "?" so the
        /// push still goes ahead, and exceptions from the push itself reach the catch blocks in
        /// RunOneAsync.
        /// </summary>
        private static async Task<string> RunServerAsync(SavedTarget t, AutoPushState s,
            SelectedDatabase selection, bool force)
        {
            // The same settings object feeds both the fingerprint and the scripting, so both see
            // the same choice about password hashes.
            var settings = new ServerScriptSettings { IncludePasswordHashes = t.IncludePasswordHashes };

            string fingerprint;
            try
            {
                Server server = null;
                try
                {
                    server = selection.OpenServer();
                    fingerprint = ChangeFingerprint.ComputeServer(server, settings);
                }
                finally
                {
                    // Disconnecting the Server object this method opened; failures there are
                    // ignored so they can't hide the fingerprint result.
                    try { if (server != null) server.ConnectionContext.Disconnect(); } catch { }
                }
            }
            catch
            {
                fingerprint = "?";
            }
            if (!force && fingerprint.IndexOf('?') < 0)
                lock (_gate)
                    if (fingerprint == s.LastFingerprint)
                        return "unchanged since the last push";

            var push = new PushTarget
            {
                Owner = t.Owner,
                Repo = t.Repo,
                Branch = String.IsNullOrEmpty(t.Branch) ? Settings.DefaultBranch : t.Branch,
                Folder = t.Folder ?? "",
                CommitMessage = "Automatic push from SSMS: " + PushRunner.DefaultServerCommitMessage(t.Server),
                Description = "Server objects of " + t.Server + ", pushed by AsBuilt",
                AllowPublicRepo = false,
                Kind = PushKind.Server,
                AllowMixedRepo = t.MixedRepoAllowedFor(t.Owner, t.Repo)
            };

            PushResult result = await PushRunner.RunAsync(
                new GitHubClient(Settings.LoadToken(), "AsBuilt-SSMS/1.0", Settings.ApiUrl),
                push,
                cancel => PushCommand.ScriptServer(selection, settings, null, cancel),
                null,
                _package.DisposalToken,
                false);

            lock (_gate)
            {
                s.LastFingerprint = fingerprint;
                s.LastFullRun = DateTime.Now;
                s.PushNow = false;
            }

            string where = " to " + t.Owner + "/" + t.Repo;
            string problems = result.Skipped.Count > 0
                ? ", " + result.Skipped.Count + " item(s) skipped" : "";
            return result.NoChanges ? "up to date" + where + problems
                : "pushed" + where + ": " + result.Summary() + problems;
        }

        private static string Label(SavedTarget t)
        {
            return t.IsServer ? "server objects" : t.Database;
        }

        /// <summary>
        /// Opens its own Server from the selection and disconnects it afterwards. Any failure gives
        /// "?", which makes the caller push.
        /// </summary>
        private static string Fingerprint(SelectedDatabase selection, ScriptSettings scripting,
            List<string> jobs)
        {
            Server server = null;
            try
            {
                server = selection.OpenServer();
                Database db = server.Databases[selection.DatabaseName];
                // A database missing from the server (dropped or renamed, for example) gives "?",
                // which means push, not unchanged.
                if (db == null) return "?";
                return ChangeFingerprint.Compute(db, server, scripting, jobs);
            }
            catch
            {
                // Cannot tell, so push this time rather than treat it as unchanged.
                return "?";
            }
            finally
            {
                try { if (server != null) server.ConnectionContext.Disconnect(); } catch { }
            }
        }

        // The connection Object Explorer has for this server.
        private static SqlConnectionInfo FindConnection(string serverName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var explorer = AsyncPackage.GetGlobalService(typeof(Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.IObjectExplorerService))
                as Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.IObjectExplorerService;
            if (explorer == null || String.IsNullOrEmpty(serverName)) return null;

            try
            {
                // Single quotes are doubled so that a server name containing an apostrophe doesn't
                // end the query string early.
                var node = explorer.FindNode("Server[@Name='" + serverName.Replace("'", "''") + "']");
                var info = node == null ? null : node.Connection as SqlConnectionInfo;
                if (info != null) return info;
            }
            catch { }

            // Otherwise walk the top-level nodes and match the server name either way.
            try
            {
                var tree = ObjectExplorerHook.Tree;
                if (tree == null) return null;
                foreach (Object obj in tree.Nodes)
                {
                    var node = obj as Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.INodeInformation;
                    if (node == null) continue;
                    var info = node.Connection as SqlConnectionInfo;
                    if (info == null) continue;
                    // Matches either the navigation context's server name or the connection's own
                    // server name, ignoring case.
                    if (String.Equals(NavigationContext.Value(node.NavigationContext, "Server"), serverName, StringComparison.OrdinalIgnoreCase)
                        || String.Equals(info.ServerName, serverName, StringComparison.OrdinalIgnoreCase))
                        return info;
                }
            }
            catch { }
            return null;
        }

        // Held for the whole push, and dies with this process. FileOptions.DeleteOnClose
        // (passed below) removes the lock file, so a crash leaves nothing behind.
        internal static FileStream TryLock(SavedTarget t)
        {
            try
            {
                string dir = Path.Combine(Settings.DataFolder, "locks");
                Directory.CreateDirectory(dir);
                var name = Hash(Key(t.Server, t.Database) + "|" + t.Owner + "/" + t.Repo) + ".lock";
                return new FileStream(Path.Combine(dir, name), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Creates the state the first time a target is seen. Repo is refreshed on each call so the
        /// window shows "owner/repo".
        /// </summary>
        private static AutoPushState StateFor(SavedTarget t)
        {
            lock (_gate)
            {
                // The repository is part of the key, so two targets of one database never share a
                // fingerprint or timing.
                var key = Key(t.Server, t.Database) + "|" + t.Owner + "/" + t.Repo;
                AutoPushState s;
                if (!_states.TryGetValue(key, out s))
                {
                    s = new AutoPushState { Server = t.Server, Database = t.Database };
                    _states[key] = s;
                }
                s.Repo = t.Owner + "/" + t.Repo;
                return s;
            }
        }

        /// <summary>
        /// Ui.SetStatus is called after switching to the UI thread, since callers can arrive from
        /// background continuations.
        /// </summary>
        private static async Task StatusAsync(string text)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync(_package.DisposalToken);
            Ui.SetStatus(text);
        }

        /// <summary>
        /// Appends one timestamped line. When the file grows past 256 KB it is cut down to its last
        /// 500 lines. Errors are swallowed so logging can never stop a push.
        /// </summary>
        internal static void Log(string line)
        {
            try
            {
                lock (_logGate)
                {
                    string path = LogPath;
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  "
                        + OneLine(line) + Environment.NewLine);
                    if (new FileInfo(path).Length > 256 * 1024)
                    {
                        string[] lines = File.ReadAllLines(path);
                        string[] keep = new string[Math.Min(500, lines.Length)];
                        Array.Copy(lines, lines.Length - keep.Length, keep, 0, keep.Length);
                        File.WriteAllLines(path, keep);
                    }
                }
            }
            catch { }
        }

        internal static string LogPath
        {
            get { return Path.Combine(Settings.DataFolder, "autopush.log"); }
        }

        /// <summary>
        /// Null parts become empty and both parts are lowercased. For example, Key("SQL1", null)
        /// gives "sql1|".
        /// </summary>
        private static string Key(string server, string database)
        {
            return (server ?? "").ToLowerInvariant() + "|" + (database ?? "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first 8 bytes of the SHA-1 as 16 hex characters. The input is lowercased
        /// first, so names that differ only in case share one lock file.
        /// </summary>
        private static string Hash(string s)
        {
            using (var sha = SHA1.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToLowerInvariant()));
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Keeps each log entry and status text on a single line.
        /// </summary>
        private static string OneLine(string s)
        {
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Follows the InnerException chain to the last exception and returns its message.
        /// </summary>
        private static string Innermost(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }
    }
}
