/*
 * Turns command-line arguments into one of three actions (pushing database or server-object
 * scripts, signing in to GitHub, or signing out) and maps failures to exit codes. Main picks the
 * command and hands the options to Args. Each handler reads the options it needs, then calls
 * RejectUnknown, so any given option that no handler read stops the run with exit code 2. A push
 * builds a SqlConnectionStringBuilder, a PushTarget and a scripting callback for
 * PushRunner.RunAsync. The callback opens its own connection, scripts the database or the server,
 * and for a database also selects Agent jobs through AgentJobScripter. One
 * CancellationTokenSource, cancelled by Ctrl+C, feeds every async call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Calralio.AsBuilt
{
    internal static class Program
    {
        private const string Usage = @"AsBuilt - push a SQL Server database's schema scripts to a private GitHub repo.

Usage:
  asbuilt push --server <name> --database <name> --repo <owner/name> [options]
  asbuilt push --server <name> --server-objects --repo <owner/name> [options]
  asbuilt login [--client-id <id>]      sign in with the GitHub device flow
  asbuilt login --token                 read a token from standard input and store it
  asbuilt logout

Connection:
  --server <name>              SQL Server instance
  --database <name>            database to script
  --user <login>               SQL authentication (default: Windows authentication)
  --password <pwd>             or set ASBUILT_SQL_PASSWORD
  --trust-server-certificate   accept a self-signed server certificate
  --connection-string <cs>     use instead of the options above

Target:
  --repo <owner/name>          created as PRIVATE if it does not exist
  --branch <name>              default: main (created from the default branch if missing)
  --folder <path>              folder inside the repo (several databases, one repo)
  --message <text>             commit message
  --allow-public               permit pushing into an existing public repo
  --allow-mixed-repo           permit server objects and database scripts in one repo

Scripting:
  --include-permissions        GRANT/DENY statements
  --include-security           users, roles and role memberships
  --no-assemblies              skip CLR assemblies
  --no-extended-properties     skip extended properties

Server objects (instead of --database):
  --server-objects             logins, server roles, linked servers, credentials, server
                               triggers, Agent operators/alerts/proxies, sp_configure.
                               Needs VIEW ANY DEFINITION. Secrets are never pushed.
  --include-password-hashes    write SQL login password hashes (off by default; the
                               hash can be cracked offline and stays in git history)

Agent jobs (left untouched in the repo unless this option is given):
  --agent-jobs auto            jobs with a step in this database
  --agent-jobs all             every job your login can see
  --agent-jobs none            no jobs; removes AgentJobs/ files from the repo
  --agent-jobs ""a,b""           these jobs by name
  --push-jobs-with-secrets     push jobs that look like they contain passwords
                               (by default they are skipped with a warning)

Other:
  --token <token>              GitHub token (else ASBUILT_TOKEN, GITHUB_TOKEN, then the stored sign-in)
  --api-url <url>              GitHub Enterprise Server API, e.g. https://github.example.com/api/v3
  --dry-run                    script and compare only, write nothing

Exit codes: 0 pushed or already up to date, 1 error, 2 bad arguments.";

        private static int Main(string[] argv)
        {
            // UTF-8 without a byte order mark, so redirected output does not begin with BOM bytes.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            if (argv.Length == 0 || IsHelp(argv[0]))
            {
                Console.WriteLine(Usage);
                // An empty command line is a usage error (exit 2), while an explicit help request
                // succeeds (exit 0).
                return argv.Length == 0 ? 2 : 0;
            }

            var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive after Ctrl+C and cancels the token instead,
            // so a cancellation that surfaces as OperationCanceledException is reported by Main as
            // Cancelled with exit 1.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };

            try
            {
                // A first argument starting with -- is an implicit push parsed from index 0, so
                // 'asbuilt --server s --database d --repo o/r' equals 'asbuilt push --server s
                // ...'. Otherwise the command name is lower-cased and options start at index 1.
                string command = argv[0].StartsWith("--") ? "push" : argv[0].ToLowerInvariant();
                var args = Args.Parse(argv, argv[0].StartsWith("--") ? 0 : 1);
                switch (command)
                {
                    case "push":
                        // The handlers are waited on synchronously because Main returns int;
                        // GetAwaiter().GetResult() rethrows the original exception rather than an
                        // AggregateException, so the catch blocks below can match its type.
                        return PushAsync(args, cts.Token).GetAwaiter().GetResult();
                    case "login":
                        return LoginAsync(args, cts.Token).GetAwaiter().GetResult();
                    case "logout":
                        Settings.LogSignIn("signed out by the user (command line)");
                        Settings.SaveToken(null);
                        Settings.SignedInAs = "";
                        Console.WriteLine("Signed out. The stored GitHub token was removed.");
                        return 0;
                    default:
                        Console.Error.WriteLine("Unknown command '" + command + "'. Run asbuilt --help.");
                        return 2;
                }
            }
            catch (ArgumentException ex)
            {
                // Parser errors, missing or malformed options and unknown option names all arrive
                // here as bad arguments with exit 2, as do any ArgumentException subclasses.
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            catch (OperationCanceledException)
            {
                Console.Error.WriteLine("Cancelled.");
                return 1;
            }
            catch (PushRefusedException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            catch (GitHubException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            catch (Exception ex)
            {
                // Any other failure prints only its outermost message, without inner exceptions,
                // and exits 1.
                Console.Error.WriteLine("Failed: " + ex.Message);
                return 1;
            }
        }

        private static async System.Threading.Tasks.Task<int> PushAsync(Args a, CancellationToken ct)
        {
            string repo = a.Required("repo");
            int slash = repo.IndexOf('/');
            // Owner and name must both be non-empty: in 'acme/' the slash is at 4, equal to
            // Length-1, and in '/db' it is at 0, so both are rejected. The owner is the text
            // before the first slash and the repo is everything after it.
            if (slash <= 0 || slash == repo.Length - 1)
                throw new ArgumentException("--repo must look like owner/name.");

            // Precedence is --token, then ASBUILT_TOKEN, then GITHUB_TOKEN, then the stored
            // sign-in.
            string token = a.Get("token")
                           ?? Environment.GetEnvironmentVariable("ASBUILT_TOKEN")
                           ?? Environment.GetEnvironmentVariable("GITHUB_TOKEN")
                           ?? Settings.LoadToken();
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("No GitHub token. Run 'asbuilt login', or pass --token / set ASBUILT_TOKEN.");

            bool serverOnly = a.Flag("server-objects");
            // Repo and token are checked before the branch, so both push kinds share that
            // validation and its messages.
            if (serverOnly)
                return await PushServerAsync(a, repo, slash, token, ct).ConfigureAwait(false);

            var csb = BuildConnection(a);
            // Both labels come from the builder, so with --connection-string they are that
            // string's Data Source and Initial Catalog.
            string serverLabel = csb.DataSource;
            string databaseName = csb.InitialCatalog;

            var settings = new ScriptSettings
            {
                IncludePermissions = a.Flag("include-permissions"),
                IncludeSecurity = a.Flag("include-security"),
                IncludeAssemblies = !a.Flag("no-assemblies"),
                IncludeExtendedProperties = !a.Flag("no-extended-properties")
            };

            // These are read here, before RejectUnknown, so both options count as used; the
            // callback only captures the values.
            string jobsMode = a.Get("agent-jobs");
            bool pushSecrets = a.Flag("push-jobs-with-secrets");

            var target = new PushTarget
            {
                Owner = repo.Substring(0, slash),
                Repo = repo.Substring(slash + 1),
                Branch = a.Get("branch") ?? "main",
                Folder = a.Get("folder") ?? "",
                CommitMessage = a.Get("message") ?? PushRunner.DefaultCommitMessage(serverLabel, databaseName),
                Description = "Schema of " + databaseName + ", pushed by AsBuilt",
                AllowPublicRepo = a.Flag("allow-public"),
                AllowMixedRepo = a.Flag("allow-mixed-repo")
            };
            bool dryRun = a.Flag("dry-run");
            string apiUrl = a.Get("api-url");
            // Must follow every Get and Flag of this command, because an option read afterwards
            // would already have been rejected as unknown.
            a.RejectUnknown();

            var progress = new ConsoleProgress();
            var result = await PushRunner.RunAsync(
                new GitHubClient(token, "AsBuilt-CLI/1.0", apiUrl),
                target,
                cancel =>
                {
                    // The connection is disposed when the callback returns, so every SMO read, the
                    // Agent job reads included, happens inside this block.
                    using (var conn = new SqlConnection(csb.ConnectionString))
                    {
                        var server = new Server(new ServerConnection(conn));
                        var db = server.Databases[databaseName];
                        // A missing database raises PushRefusedException, which Main reports with
                        // exit 1, not as a bad argument.
                        if (db == null)
                            throw new PushRefusedException("Database '" + databaseName + "' was not found on " + serverLabel + ".");
                        var scripted = DatabaseScripter.Script(db, settings, progress, cancel);
                        // Agent jobs are added to the same ScriptResult after the database
                        // scripts, so they are compared and pushed together with them.
                        AddAgentJobs(server, databaseName, jobsMode, pushSecrets, scripted, progress, cancel);
                        return scripted;
                    }
                },
                progress,
                ct, dryRun).ConfigureAwait(false);

            // Skipped items are listed in both dry and real runs, before the outcome line.
            foreach (string skip in result.Skipped)
                Console.WriteLine("  skipped: " + skip);

            if (dryRun)
            {
                // A dry run exits 0 whether or not it found changes.
                Console.WriteLine((result.NoChanges ? "Dry run: no changes. " : "Dry run: would commit. ") + result.Summary());
                return 0;
            }

            if (result.RepoCreated) Console.WriteLine("Created private repository " + result.RepoUrl);
            if (result.BranchCreated) Console.WriteLine("Created branch " + target.Branch);
            Console.WriteLine(result.Summary());
            // The commit URL is printed only when there were changes; a repository that is already
            // up to date still exits 0.
            if (!result.NoChanges) Console.WriteLine(result.CommitUrl);
            return 0;
        }

        /// <summary>
        /// Chooses the Agent jobs for a database result from the --agent-jobs mode, prints warnings
        /// and findings, and hands the scripted jobs to AgentJobScripter.AddTo. Each path that
        /// cannot determine the job set marks AgentJobs as unmanaged, rather than leaving the
        /// folder managed with no files.
        /// </summary>
        private static void AddAgentJobs(Server server, string database, string mode, bool pushSecrets,
                                         ScriptResult result, IProgress<string> progress, CancellationToken ct)
        {
            // Without --agent-jobs the job files in the repo are left alone.
            if (string.IsNullOrWhiteSpace(mode))
            {
                result.UnmanagedFolders.Add("AgentJobs");
                return;
            }

            AgentJobList list = AgentJobScripter.ListJobs(server, database);
            if (!list.Available)
            {
                // If the jobs cannot be read, the folder is kept unmanaged so that the
                // repository's job files survive a run where Agent could not be queried.
                Console.WriteLine("  warning: " + list.Problem + " AgentJobs/ is left as it is.");
                result.UnmanagedFolders.Add("AgentJobs");
                return;
            }
            // SeesAllJobs is also false when the role check itself throws; either way this is only
            // a note, and 'all' or 'auto' may then pick fewer jobs than the server has.
            if (!list.SeesAllJobs)
                Console.WriteLine("  note: this login is not sysadmin and may only see the jobs it owns.");

            List<string> names;
            // The keywords match case-insensitively and are tried before names, so a value equal
            // to 'all', 'auto' or 'none' is always taken as the keyword.
            string m = mode.Trim();
            // 'none' leaves the list empty but the folder managed, so AddTo adds no files and no
            // kept paths, and the existing AgentJobs/ files count as removed.
            if (m.Equals("none", StringComparison.OrdinalIgnoreCase))
                names = new List<string>();
            else if (m.Equals("all", StringComparison.OrdinalIgnoreCase))
                names = list.Jobs.ConvertAll(j => j.Name);
            else if (m.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                if (!list.StepInfoAvailable)
                {
                    Console.WriteLine("  warning: job steps could not be read, so 'auto' found nothing. Name the jobs instead. AgentJobs/ is left as it is.");
                    // Nothing selected would otherwise count every job file in the repo as deleted.
                    result.UnmanagedFolders.Add("AgentJobs");
                    return;
                }
                // Picks jobs with any step whose database name equals this database, ignoring
                // case.
                names = AgentJobScripter.AutoSelect(list);
            }
            else
            {
                // A name typo would otherwise remove the job's file, so unknown names stop the run.
                names = new List<string>();
                var known = new HashSet<string>(list.Jobs.ConvertAll(j => j.Name), StringComparer.Ordinal);
                // Example: 'Backup, Nightly,,Backup' yields Backup, Nightly, Backup. The empty
                // piece is skipped, and the repeated name gets a single path because ScriptJobs
                // adds each name to PathByJob only once.
                foreach (string name in m.Split(','))
                {
                    string n = name.Trim();
                    if (n.Length == 0) continue;
                    // Matching is ordinal, so 'backup' does not find 'Backup'. The
                    // ArgumentException is thrown inside the scripting callback, after the
                    // database itself has been scripted.
                    if (!known.Contains(n)) throw new ArgumentException("Agent job '" + n + "' was not found (names are case-sensitive).");
                    names.Add(n);
                }
            }

            JobScriptResult jobs = AgentJobScripter.ScriptJobs(server, names, progress, ct);
            foreach (SecretFinding finding in jobs.Findings)
                Console.WriteLine("  " + (pushSecrets ? "pushing anyway, " : "") + "possible password: " + finding);
            if (jobs.Findings.Count > 0 && !pushSecrets)
                Console.WriteLine("  Jobs with possible passwords were skipped. Use --push-jobs-with-secrets to push them.");
            // AddTo drops flagged jobs unless pushSecrets is set, and records kept paths for held
            // and failed jobs so their existing repository files stay as they are.
            AgentJobScripter.AddTo(result, jobs, pushSecrets);
        }

        private static async System.Threading.Tasks.Task<int> PushServerAsync(Args a, string repoArg, int slash, string token, CancellationToken ct)
        {
            // Server mode pins the catalog to master and never reads --database.
            var csb = BuildConnection(a, serverOnly: true);
            string serverLabel = csb.DataSource;
            var settings = new ServerScriptSettings { IncludePasswordHashes = a.Flag("include-password-hashes") };
            // Same shape as the database target, but Kind marks it as a server-object push for
            // PushRunner.
            var target = new PushTarget
            {
                Owner = repoArg.Substring(0, slash),
                Repo = repoArg.Substring(slash + 1),
                Branch = a.Get("branch") ?? "main",
                Folder = a.Get("folder") ?? "",
                CommitMessage = a.Get("message") ?? PushRunner.DefaultServerCommitMessage(serverLabel),
                Description = "Server objects of " + serverLabel + ", pushed by AsBuilt",
                AllowPublicRepo = a.Flag("allow-public"),
                Kind = PushKind.Server,
                AllowMixedRepo = a.Flag("allow-mixed-repo")
            };
            bool dryRun = a.Flag("dry-run");
            string apiUrl = a.Get("api-url");
            // In this mode --database, the scripting options and --agent-jobs are never read, so
            // giving any of them stops the push as an unknown option.
            a.RejectUnknown();

            var progress = new ConsoleProgress();
            var result = await PushRunner.RunAsync(
                new GitHubClient(token, "AsBuilt-CLI/1.0", apiUrl),
                target,
                cancel =>
                {
                    using (var conn = new SqlConnection(csb.ConnectionString))
                    {
                        var server = new Server(new ServerConnection(conn));
                        // Unlike the database push, no Agent job selection runs here.
                        return ServerScripter.Script(server, settings, progress, cancel);
                    }
                },
                progress,
                ct, dryRun).ConfigureAwait(false);

            foreach (string skip in result.Skipped)
                Console.WriteLine("  skipped: " + skip);

            if (dryRun)
            {
                Console.WriteLine((result.NoChanges ? "Dry run: no changes. " : "Dry run: would commit. ") + result.Summary());
                return 0;
            }

            if (result.RepoCreated) Console.WriteLine("Created private repository " + result.RepoUrl);
            if (result.BranchCreated) Console.WriteLine("Created branch " + target.Branch);
            Console.WriteLine(result.Summary());
            if (!result.NoChanges) Console.WriteLine(result.CommitUrl);
            return 0;
        }

        /// <summary>
        /// Builds the connection from either --connection-string or --server, --database, --user
        /// and --password. Only options read on the chosen path count as used, so combined with a
        /// connection string, --server, --user and --password are later rejected as unknown.
        /// </summary>
        private static SqlConnectionStringBuilder BuildConnection(Args a, bool serverOnly = false)
        {
            string connectionString = a.Get("connection-string");
            SqlConnectionStringBuilder csb;
            if (!string.IsNullOrEmpty(connectionString))
            {
                csb = new SqlConnectionStringBuilder(connectionString);
                // A catalog in the connection string takes precedence; --database is read, and
                // required, only when the string names none.
                if (serverOnly) csb.InitialCatalog = "master";
                else if (string.IsNullOrEmpty(csb.InitialCatalog)) csb.InitialCatalog = a.Required("database");
            }
            else
            {
                csb = new SqlConnectionStringBuilder
                {
                    DataSource = a.Required("server"),
                    InitialCatalog = serverOnly ? "master" : a.Required("database")
                };
                string user = a.Get("user");
                // No --user means Windows authentication. A user with no password from the option
                // or the environment gets an empty password rather than an error.
                if (string.IsNullOrEmpty(user))
                    csb.IntegratedSecurity = true;
                else
                {
                    csb.UserID = user;
                    csb.Password = a.Get("password") ?? Environment.GetEnvironmentVariable("ASBUILT_SQL_PASSWORD") ?? "";
                }
            }
            // Applies on both paths, including to a supplied connection string. ApplicationName is
            // always overwritten so the sessions are labelled AsBuilt.
            if (a.Flag("trust-server-certificate")) csb.TrustServerCertificate = true;
            csb.ApplicationName = "AsBuilt";
            return csb;
        }

        private static async System.Threading.Tasks.Task<int> LoginAsync(Args a, CancellationToken ct)
        {
            // For login, --token is a flag: the token itself comes from standard input, not from
            // the command line.
            if (a.Flag("token"))
            {
                a.RejectUnknown();
                // The prompt goes to standard error. At end of input ReadLine returns null, which
                // StoreTokenAsync rejects as no token entered.
                Console.Error.Write("Paste a GitHub token and press Enter: ");
                string t = Console.ReadLine();
                return await StoreTokenAsync(t, ct).ConfigureAwait(false);
            }

            // --client-id overrides the configured OAuth client id. It is read before
            // RejectUnknown, so it counts as a known option.
            string clientId = a.Get("client-id") ?? Settings.OAuthClientId;
            a.RejectUnknown();
            if (string.IsNullOrWhiteSpace(clientId))
                throw new ArgumentException("No OAuth client id is configured. Use 'asbuilt login --token' with a token that has the 'repo' scope, or pass --client-id.");

            // Device flow: obtain a user code, show where to enter it, then wait for the token,
            // passing ct to both calls.
            DeviceCode dc = await DeviceFlow.StartAsync(clientId, ct).ConfigureAwait(false);
            Console.WriteLine("Open " + dc.VerificationUri + " and enter the code:  " + dc.UserCode);
            Console.WriteLine("Waiting for approval...");
            string token = await DeviceFlow.WaitForTokenAsync(clientId, dc, ct).ConfigureAwait(false);
            return await StoreTokenAsync(token, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// SaveToken runs only after GetLoginAsync returns, so a token whose check throws is never
        /// stored and the previous sign-in remains. The check uses Settings.ApiUrl, not --api-url.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> StoreTokenAsync(string token, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("No token entered.");
            var client = new GitHubClient(token, "AsBuilt-CLI/1.0", Settings.ApiUrl);
            string login = await client.GetLoginAsync(ct).ConfigureAwait(false);
            Settings.SaveToken(token);
            Settings.SignedInAs = login;
            Settings.LogSignIn("signed in as " + login + " (command line)");
            Console.WriteLine("Signed in to GitHub as " + login + ".");
            return 0;
        }

        private static bool IsHelp(string s)
        {
            // Exact, case-sensitive matches, so '-H' or 'HELP' is treated as a command name
            // instead.
            return s == "-h" || s == "--help" || s == "/?" || s == "help";
        }

        private sealed class ConsoleProgress : IProgress<string>
        {
            /// <summary>
            /// Writes directly to the console on the reporting thread, indented two spaces; unlike
            /// Progress&lt;T&gt;, it posts nothing to a synchronization context.
            /// </summary>
            public void Report(string value) { Console.WriteLine("  " + value); }
        }

        /// <summary>Minimal long-option parser: --name value, --name=value, and flags without a value.</summary>
        private sealed class Args
        {
            /// <summary>
            /// Option names ignore case, so --Repo and --repo share one entry and the last
            /// occurrence wins.
            /// </summary>
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Names read through Get or Flag; RejectUnknown checks every parsed name against this
            /// set.
            /// </summary>
            private readonly HashSet<string> _used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Only these options may appear without a value; any other option with no value fails
            /// in Parse.
            /// </summary>
            private static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "trust-server-certificate", "allow-public", "include-permissions", "include-security",
                "no-assemblies", "no-extended-properties", "dry-run", "token", "push-jobs-with-secrets",
                "server-objects", "include-password-hashes", "allow-mixed-repo"
            };

            public static Args Parse(string[] argv, int start)
            {
                var a = new Args();
                for (int i = start; i < argv.Length; i++)
                {
                    string s = argv[i];
                    // Bare words are never accepted on their own, so a value can only follow its
                    // option.
                    if (!s.StartsWith("--")) throw new ArgumentException("Unexpected argument '" + s + "'.");
                    string name = s.Substring(2);
                    string value = null;
                    int eq = name.IndexOf('=');
                    // '--folder=db/app' splits into name folder and value db/app. The = form is
                    // the only way to pass a value that itself starts with --, as in
                    // --message=--x.
                    if (eq > 0)
                    {
                        value = name.Substring(eq + 1);
                        name = name.Substring(0, eq);
                    }
                    else if (i + 1 < argv.Length && !argv[i + 1].StartsWith("--"))
                    {
                        value = argv[++i];
                    }
                    else if (!Flags.Contains(name))
                    {
                        throw new ArgumentException("--" + name + " needs a value.");
                    }
                    // A flag without a value is stored as null, so Get returns null for it.
                    a._values[name] = value;
                }
                return a;
            }

            public string Get(string name)
            {
                _used.Add(name);
                string v;
                return _values.TryGetValue(name, out v) ? v : null;
            }

            public string Required(string name)
            {
                string v = Get(name);
                // A whitespace-only value counts as missing, so --repo ' ' fails here.
                if (string.IsNullOrWhiteSpace(v)) throw new ArgumentException("--" + name + " is required.");
                return v;
            }

            public bool Flag(string name)
            {
                _used.Add(name);
                // True for a flag given with or without a value.
                return _values.ContainsKey(name);
            }

            public void RejectUnknown()
            {
                // Only parsed names are checked, so reading an option the user never gave has no
                // effect here.
                foreach (string name in _values.Keys)
                    if (!_used.Contains(name))
                        throw new ArgumentException("Unknown option --" + name + ".");
            }
        }
    }
}
