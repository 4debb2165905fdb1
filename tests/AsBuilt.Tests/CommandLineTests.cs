using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Calralio.AsBuilt.Tests
{
    /// <summary>The command-line jobs, through asbuilt.exe as a process, against the stand-ins.</summary>
    public class CommandLineTests
    {
        /// <summary>
        /// Reset for every test because tests here edit the catalog.
        /// </summary>
        public CommandLineTests() { Support.UseSample(); }

        static string[] Push(Stubs.GitHubStandIn gh, string repo, params string[] more)
        {
            // Extra options go after the fixed ones, so the last value given wins if repeated.
            return new[] { "push", "--server", "SQL01", "--database", "Sales", "--repo", repo, "--token", gh.Token, "--api-url", gh.ApiUrl }
                .Concat(more).ToArray();
        }

        [Fact]
        public void UsageAndBadArguments()
        {
            var cli = new Cli();
            // Usage errors exit 2; refusals and runtime failures exit 1.
            Assert.Equal(2, cli.Run(null).Exit);
            Assert.Contains("Usage:", cli.Out);
            Assert.Equal(0, cli.Run(null, "--help").Exit);
            Assert.Equal(2, cli.Run(null, "frobnicate").Exit);
            Assert.Contains("Unknown command 'frobnicate'", cli.Err);
            // A repository without a slash is rejected before any token check.
            Assert.Equal(2, cli.Run(null, "push", "--repo", "nodash", "--token", "x").Exit);
            Assert.Contains("owner/name", cli.Err);
            Assert.Equal(2, cli.Run(null, "push", "--repo", "a/b").Exit);
            Assert.Contains("No GitHub token", cli.Err);
            // Every required argument is present, so only the unknown option causes exit 2.
            Assert.Equal(2, cli.Run(null, "push", "--server", "SQL01", "--database", "Sales", "--repo", "a/b", "--token", "x", "--bogus", "1").Exit);
            Assert.Contains("Unknown option --bogus", cli.Err);
        }

        [Fact]
        public void PushDatabaseThenUpToDateThenChanges()
        {
            using (var gh = Support.StartGitHub())
            {
                var cli = new Cli().Run(null, Push(gh, "octo/sales"));
                Assert.True(cli.Exit == 0, cli.Err);
                Assert.Contains("Created private repository", cli.Out);
                // A skipped object is reported but does not fail the push.
                Assert.Contains("skipped: StoredProcedures: dbo.LegacyPricing", cli.Out);
                var files = gh.Files("octo/sales", "main");
                Assert.Contains("CREATE TABLE [sales].[Orders]", files["Tables/sales.Orders.sql"]);
                Assert.Contains("MS_Description", files["Tables/sales.Customers.sql"]);
                Assert.DoesNotContain("GRANT", files["Tables/sales.Orders.sql"]);
                Assert.True(files.ContainsKey("Assemblies/SalesClr.sql"));
                Assert.False(files.Keys.Any(k => k.StartsWith("Security/")));

                // 12 objects, as the dry run counts below.
                Assert.Contains("Already up to date (12 objects unchanged).", cli.Run(null, Push(gh, "octo/sales")).Out);

                Support.EditCatalog(null, doc =>
                {
                    var db = (Dictionary<string, object>)Support.List(Support.Server(doc), "databases")[0];
                    ((Dictionary<string, object>)Support.List(db, "tables")[0])["name"] = "Clients";
                    Support.List(db, "views").Clear();
                });
                cli.Run(null, Push(gh, "octo/sales"));
                // Renaming the first table adds Clients and deletes Orders; clearing views deletes
                // BigOrders: 1 added, 2 deleted, 12 − 2 = 10 unchanged.
                Assert.Contains("1 added, 0 modified, 2 deleted, 10 unchanged.", cli.Out);
                files = gh.Files("octo/sales", "main");
                Assert.True(files.ContainsKey("Tables/sales.Clients.sql"));
                Assert.False(files.ContainsKey("Views/sales.BigOrders.sql"));
            }
        }

        [Fact]
        public void ScriptingOptionsFolderBranchAndDryRun()
        {
            using (var gh = Support.StartGitHub())
            {
                var cli = new Cli().Run(null, Push(gh, "octo/sales", "--dry-run"));
                Assert.Equal(0, cli.Exit);
                Assert.Contains("Dry run: would commit. 12 added", cli.Out);
                // Nothing is written on a dry run, so the repository does not exist.
                Assert.Null(gh.Files("octo/sales", "main"));

                gh.AddRepo("octo/shared", true, true);
                cli.Run(null, Push(gh, "octo/shared", "--folder", "dbs/Sales", "--branch", "schema", "--include-security",
                    "--include-permissions", "--no-extended-properties", "--no-assemblies", "--message", "Nightly"));
                Assert.True(cli.Exit == 0, cli.Err);
                // The repository exists with only main, so the schema branch is created from it.
                Assert.Contains("Created branch schema", cli.Out);
                var files = gh.Files("octo/shared", "schema");
                Assert.Contains("GRANT SELECT ON [sales].[Orders] TO [Reporting]", files["dbs/Sales/Tables/sales.Orders.sql"]);
                Assert.DoesNotContain("MS_Description", files["dbs/Sales/Tables/sales.Customers.sql"]);
                Assert.Contains("ALTER ROLE [Reporting] ADD MEMBER [report_user]", files["dbs/Sales/Security/Roles/Reporting.sql"]);
                Assert.True(files.ContainsKey("dbs/Sales/Security/Users/report_user.sql"));
                Assert.False(files.Keys.Any(k => k.Contains("Assemblies")));
                // README.md comes from main, which the new branch starts from.
                Assert.True(files.ContainsKey("README.md"));
                // Files go only to the named branch; main gets no dbs/ folder.
                Assert.Null(gh.Files("octo/shared", "main").Keys.FirstOrDefault(k => k.StartsWith("dbs/")));
            }
        }

        [Fact]
        public void RefusalsAndMissingDatabase()
        {
            using (var gh = Support.StartGitHub())
            {
                gh.AddRepo("octo/open", false, true);
                var cli = new Cli().Run(null, Push(gh, "octo/open"));
                Assert.Equal(1, cli.Exit);
                Assert.Contains("is a PUBLIC repository", cli.Err);
                // --allow-public lifts the refusal.
                Assert.Equal(0, cli.Run(null, Push(gh, "octo/open", "--allow-public")).Exit);

                cli.Run(null, "push", "--server", "SQL01", "--database", "Nope", "--repo", "octo/x", "--token", gh.Token, "--api-url", gh.ApiUrl);
                Assert.Equal(1, cli.Exit);
                Assert.Contains("Database 'Nope' was not found on SQL01.", cli.Err);
                // A missing database fails before any repository is created.
                Assert.Null(gh.Files("octo/x", "main"));

                cli.Run(null, "push", "--server", "NOSUCH", "--database", "Sales", "--repo", "octo/x", "--token", gh.Token, "--api-url", gh.ApiUrl);
                Assert.Equal(1, cli.Exit);
                Assert.Contains("Failed to connect to server NOSUCH", cli.Err);
            }
        }

        [Fact]
        public void AgentJobs()
        {
            using (var gh = Support.StartGitHub())
            {
                var cli = new Cli().Run(null, Push(gh, "octo/jobs", "--agent-jobs", "auto"));
                Assert.True(cli.Exit == 0, cli.Err);
                Assert.Contains("possible password: Sales export, line 3: -S SQL01 -U exporter -P***", cli.Out);
                // The password itself is masked in the output.
                Assert.DoesNotContain("Export123", cli.Out);
                Assert.Contains("--push-jobs-with-secrets", cli.Out);
                var jobs = gh.Files("octo/jobs", "main").Keys.Where(k => k.StartsWith("AgentJobs/")).ToList();
                // auto leaves out the flagged Sales export.
                Assert.Equal(new[] { "AgentJobs/Sales nightly cleanup.sql" }, jobs);

                cli.Run(null, Push(gh, "octo/jobs", "--agent-jobs", "all", "--push-jobs-with-secrets"));
                Assert.Contains("pushing anyway, possible password", cli.Out);
                Assert.Equal(3, gh.Files("octo/jobs", "main").Keys.Count(k => k.StartsWith("AgentJobs/")));

                // Job names are matched case-sensitively, and one unknown name fails the whole run
                // with exit 2.
                Assert.Equal(2, cli.Run(null, Push(gh, "octo/jobs", "--agent-jobs", "Sales export,sales nightly cleanup")).Exit);
                Assert.Contains("Agent job 'sales nightly cleanup' was not found", cli.Err);

                // Named, the flagged job is skipped and its file stays; the unnamed one goes.
                cli.Run(null, Push(gh, "octo/jobs", "--agent-jobs", "Sales export, Warehouse restock"));
                // The deleted file is Sales nightly cleanup, which is not named; the flagged Sales
                // export keeps the file pushed by the all run.
                Assert.Contains("1 deleted", cli.Out);
                jobs = gh.Files("octo/jobs", "main").Keys.Where(k => k.StartsWith("AgentJobs/")).ToList();
                Assert.Equal(new[] { "AgentJobs/Sales export.sql", "AgentJobs/Warehouse restock.sql" }, jobs);

                // A login that cannot read job steps: auto finds nothing and the files stay.
                Support.EditCatalog(null, doc => Support.Server(doc)["jobStepsReadable"] = false);
                Assert.Contains("job steps could not be read", cli.Run(null, Push(gh, "octo/jobs", "--agent-jobs", "auto")).Out);
                Assert.Equal(2, gh.Files("octo/jobs", "main").Keys.Count(k => k.StartsWith("AgentJobs/")));
                // Restores readable job steps for the rest of the test.
                Support.UseSample();

                // Without the option the files are left alone; with none they go.
                Assert.Contains("Already up to date", cli.Run(null, Push(gh, "octo/jobs")).Out);
                cli.Run(null, Push(gh, "octo/jobs", "--agent-jobs", "none"));
                Assert.False(gh.Files("octo/jobs", "main").Keys.Any(k => k.StartsWith("AgentJobs/")));
            }
        }

        [Fact]
        public void ServerObjects()
        {
            using (var gh = Support.StartGitHub())
            {
                var cli = new Cli().Run(null, "push", "--server", "SQL01", "--server-objects", "--repo", "octo/srv", "--token", gh.Token, "--api-url", gh.ApiUrl);
                Assert.True(cli.Exit == 0, cli.Err);
                var files = gh.Files("octo/srv", "main");
                var all = string.Join("\n", files.Values);
                // The sample's login password and hashes must not reach the repository by default.
                Assert.DoesNotContain("N0t-In-Git", all);
                Assert.DoesNotContain("HASHED", all);
                // Logins named with ## are left out.
                Assert.False(files.ContainsKey("Logins/##MS_PolicyEventProcessingLogin##.sql"));
                Assert.Contains("ALTER SERVER ROLE [sysadmin] ADD MEMBER [CORP\\DBAs]", files["ServerRoles/sysadmin.sql"]);
                Assert.Contains("'max degree of parallelism', 4", files["Configuration/sp_configure.sql"]);
                Assert.True(files.ContainsKey("Agent/Proxies/FileCopy.sql"));
                // SMO's random login passwords do not count as changes.
                Assert.Contains("Already up to date", cli.Run(null, "push", "--server", "SQL01", "--server-objects", "--repo", "octo/srv", "--token", gh.Token, "--api-url", gh.ApiUrl).Out);

                cli.Run(null, "push", "--server", "SQL01", "--server-objects", "--include-password-hashes", "--repo", "octo/srv", "--token", gh.Token, "--api-url", gh.ApiUrl);
                Assert.Contains("0 added, 3 modified", cli.Out);
                Assert.Contains("ALTER LOGIN [app_login] WITH PASSWORD = 0x02001122334455667788990011223344556677 HASHED", gh.Files("octo/srv", "main")["Logins/app_login.sql"]);

                // A database push into a server-objects repository is refused unless allowed.
                Assert.Equal(1, cli.Run(null, Push(gh, "octo/srv")).Exit);
                Assert.Contains("looks like a server-objects repository", cli.Err);
            }
        }

        [Fact]
        public void LoginWithTokenAndLogout()
        {
            using (var gh = Support.StartGitHub())
            {
                var cli = new Cli().WithSettings("{\"ApiUrl\":\"" + gh.ApiUrl + "\"}");
                // Run's first argument is the token given to login; empty exits 2, rejected exits
                // 1.
                Assert.Equal(2, cli.Run("", "login", "--token").Exit);
                Assert.Contains("No token entered.", cli.Err);
                Assert.Equal(1, cli.Run("wrong", "login", "--token").Exit);
                Assert.Contains("GitHub rejected the sign-in (401)", cli.Err);

                Assert.Equal(0, cli.Run(gh.Token, "login", "--token").Exit);
                Assert.Contains("Signed in to GitHub as octo.", cli.Out);
                // The stored sign-in pushes without --token.
                Assert.Equal(0, cli.Run(null, "push", "--server", "SQL01", "--database", "Warehouse", "--repo", "octo/wh", "--api-url", gh.ApiUrl).Exit);

                Assert.Equal(0, cli.Run(null, "logout").Exit);
                Assert.Equal(2, cli.Run(null, "push", "--server", "SQL01", "--database", "Warehouse", "--repo", "octo/wh", "--api-url", gh.ApiUrl).Exit);
                Assert.Contains("No GitHub token", cli.Err);

                // The device flow needs an OAuth App's client id; there is none of our own.
                Assert.Equal(2, cli.Run(null, "login").Exit);
                Assert.Contains("No OAuth client id is configured", cli.Err);
            }
        }
    }
}
