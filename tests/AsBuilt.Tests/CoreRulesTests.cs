using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Calralio.AsBuilt.Tests
{
    /// <summary>The rules the pushes rest on: planning, paths, folders, the token, Agent job selection.</summary>
    public class CoreRulesTests
    {
        /// <summary>
        /// Other tests point the catalog variable at edited copies, and the variable is
        /// process-wide, so each test starts again from the sample.
        /// </summary>
        public CoreRulesTests() { Support.UseSample(); }

        /// <summary>
        /// The sha comes from the same BlobSha the planner uses, so an entry counts as unchanged
        /// exactly when its content matches.
        /// </summary>
        static ExistingEntry Blob(string path, string content)
        {
            return new ExistingEntry { Path = path, Sha = TreePlanner.BlobSha(content), Type = "blob" };
        }

        /// <summary>
        /// Plans compare against the repository's tree shas, so this must equal git's own blob
        /// hash.
        /// </summary>
        [Fact]
        public void BlobShaIsGits()
        {
            // git hash-object of "hello\n"
            Assert.Equal("ce013625030ba8dba906f756967f9e9ca394464a", TreePlanner.BlobSha("hello\n"));
        }

        [Fact]
        public void PlanAddsModifiesKeepsAndDeletesOnlyWhatItOwns()
        {
            // Only db/Tables/dbo.Dropped.sql may be deleted. The other entries are unchanged,
            // changed, a kept path, in an unmanaged folder, in folders the plan leaves alone,
            // outside the db folder, or a tree rather than a blob.
            var existing = new List<ExistingEntry>
            {
                Blob("db/Tables/dbo.Same.sql", "same"),
                Blob("db/Tables/dbo.Changed.sql", "old"),
                Blob("db/Tables/dbo.Dropped.sql", "x"),
                Blob("db/Tables/dbo.Kept.sql", "x"),
                Blob("db/AgentJobs/Job.sql", "x"),
                Blob("db/Notes/readme.sql", "x"),
                Blob("db/top.sql", "x"),
                Blob("Tables/dbo.OtherFolder.sql", "x"),
                new ExistingEntry { Path = "db/Tables", Type = "tree", Sha = "t" }
            };
            var scripted = Support.Scripted("Tables/dbo.Same.sql", "same", "Tables/dbo.Changed.sql", "new", "Views/dbo.New.sql", "v");
            scripted.KeepPaths.Add("Tables/dbo.Kept.sql");
            scripted.UnmanagedFolders.Add("AgentJobs");

            // The target folder's leading and trailing slashes are dropped, so every path starts
            // with "db/".
            var plan = TreePlanner.Plan(existing, scripted, "/db/");
            // The counts are Changed modified, New added, Dropped deleted and Same unchanged. Kept
            // is counted nowhere.
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { plan.Added, plan.Modified, plan.Deleted, plan.Unchanged });
            // Changes follow the scripted order, so Changed comes before New, and deletions come
            // last.
            Assert.Equal(new[] { "db/Tables/dbo.Changed.sql", "db/Views/dbo.New.sql", "db/Tables/dbo.Dropped.sql" },
                plan.Changes.Select(c => c.Path).ToArray());
            Assert.True(plan.Changes.Last().IsDelete);

            // Without a repository everything is new; with only unchanged files the plan is empty.
            Assert.Equal(3, TreePlanner.Plan(null, scripted, "").Added);
            Assert.True(TreePlanner.Plan(new[] { Blob("A/x.sql", "1") }, Support.Scripted("A/x.sql", "1"), "").IsEmpty);
        }

        [Fact]
        public void ChunkKeepsOrderWithinLimits()
        {
            var changes = new List<TreeChange>();
            // Item 3 is 100 characters, past the 30 limit; the others are 8.
            for (var i = 0; i < 5; i++) changes.Add(new TreeChange { Path = "p" + i, Content = new string('x', i == 3 ? 100 : 8) });
            // With at most 2 items and 30 characters per chunk, p0 and p1 share a chunk (16). p2
            // can't join p3 (108), so p2 is alone. Oversized p3 still gets a chunk of its own, and
            // p4 follows.
            var chunks = TreePlanner.Chunk(changes, 2, 30);
            Assert.Equal(new[] { 2, 1, 1, 1 }, chunks.Select(c => c.Count).ToArray());
            // Chunking neither drops nor reorders anything.
            Assert.Equal(changes, chunks.SelectMany(c => c).ToList());
            // Empty input gives no chunks, not one empty chunk.
            Assert.Empty(TreePlanner.Chunk(new List<TreeChange>(), 800, 2000000));
        }

        [Fact]
        public void PathsAndFolders()
        {
            var paths = new PathAllocator();
            Assert.Equal("Tables/dbo.Orders.sql", paths.Allocate("Tables", "dbo.Orders"));
            // Names that differ only in case collide, so the second one gets ~2.
            Assert.Equal("Tables/dbo.orders~2.sql", paths.Allocate("Tables", "dbo.orders"));
            // "/" and ":" become "_", so these two collide after cleaning.
            Assert.Equal("Tables/a_b.sql", paths.Allocate("Tables", "a/b"));
            Assert.Equal("Tables/a_b~2.sql", paths.Allocate("Tables", "a:b"));
            // Collision counting is per folder.
            Assert.Equal("Views/dbo.Orders.sql", paths.Allocate("Views", "dbo.Orders"));

            Assert.Equal("", ScriptText.NormalizeFolder(null));
            // Backslashes become slashes, empty and "." segments go, and surrounding spaces and
            // slashes are trimmed.
            Assert.Equal("a/b", ScriptText.NormalizeFolder(" \\a//./b/ "));
            // ".." is refused rather than resolved.
            Assert.Throws<PushRefusedException>(() => ScriptText.NormalizeFolder("a/../b"));
            // Each batch is trimmed and followed by CRLF GO CRLF, and a blank batch is dropped.
            Assert.Equal("x\r\nGO\r\ny\r\nGO\r\n", ScriptText.JoinBatches(new List<string> { "x\r\n", " ", "\r\ny  " }));
        }

        [Fact]
        public void TokenIsStoredProtectedAndRemoved()
        {
            Settings.SaveToken("ghp_secret");
            Assert.True(Settings.HasToken());
            Assert.Equal("ghp_secret", Settings.LoadToken());
            var stored = System.IO.File.ReadAllBytes(System.IO.Path.Combine(Settings.DataFolder, "token.dat"));
            // The stored file must not hold the token in plain text.
            Assert.DoesNotContain("ghp_secret", System.Text.Encoding.UTF8.GetString(stored));
            // Saving null removes the stored token.
            Settings.SaveToken(null);
            Assert.False(Settings.HasToken());
            Assert.Null(Settings.LoadToken());
        }

        [Fact]
        public void AgentJobSelectionAndSecrets()
        {
            var list = new AgentJobList { Available = true };
            list.Jobs.Add(new AgentJobInfo { Name = "a", UsesDatabase = true });
            list.Jobs.Add(new AgentJobInfo { Name = "b" });
            // Only jobs that use the database are picked.
            Assert.Equal(new[] { "a" }, AgentJobScripter.AutoSelect(list));
            list.StepInfoAvailable = false;
            // Without step information no job is picked, not even one marked as using the
            // database.
            Assert.Empty(AgentJobScripter.AutoSelect(list));

            Assert.Single(AgentJobScripter.FindSecrets("j", "x\nCREATE LOGIN y WITH PASSWORD = 'p'"));
            // The -P switch and the Pwd= value each count as a finding.
            Assert.Equal(2, AgentJobScripter.FindSecrets("j", "sqlcmd -U u -P p\r\nconn: Pwd=abc;").Count);
            // The word password with no value, and an empty pwd=, are not findings.
            Assert.Empty(AgentJobScripter.FindSecrets("j", "EXEC dbo.ResetPassword @user = 1\n-- password policy: checked nightly, pwd=; unset"));

            // clean scripted cleanly, export has a finding, and broken failed, so it has a path
            // but no file.
            var jobs = new JobScriptResult();
            jobs.PathByJob["clean"] = "AgentJobs/clean.sql";
            jobs.PathByJob["export"] = "AgentJobs/export.sql";
            jobs.PathByJob["broken"] = "AgentJobs/broken.sql";
            jobs.Files.Add(new ScriptedFile { Path = "AgentJobs/clean.sql", Content = "c" });
            jobs.Files.Add(new ScriptedFile { Path = "AgentJobs/export.sql", Content = "e" });
            jobs.Findings.Add(new SecretFinding { JobName = "export", Line = 1, Excerpt = "-P***" });
            jobs.Skipped.Add("AgentJobs: broken (failed)");

            var held = new ScriptResult();
            // Not pushing secrets holds export back. Its path is kept so the repository copy isn't
            // deleted, and a second skip entry is added.
            AgentJobScripter.AddTo(held, jobs, false);
            Assert.Equal(new[] { "AgentJobs/clean.sql" }, held.Files.Select(f => f.Path));
            Assert.Equal(new[] { "AgentJobs/broken.sql", "AgentJobs/export.sql" }, held.KeepPaths.OrderBy(p => p));
            Assert.Equal(2, held.Skipped.Count);

            var pushed = new ScriptResult();
            // With secrets allowed, export is pushed and only the failed job's path is kept.
            AgentJobScripter.AddTo(pushed, jobs, true);
            Assert.Equal(2, pushed.Files.Count);
            Assert.Equal(new[] { "AgentJobs/broken.sql" }, pushed.KeepPaths);
        }

        [Fact]
        public void MixedRepoWarningLooksAtTheOtherKindsFolders()
        {
            var dbRepo = new[] { Blob("Tables/dbo.T.sql", "x") };
            var serverRepo = new[] { Blob("x/Logins/sa.sql", "x") };
            Assert.Null(PushRunner.MixedRepoWarning(dbRepo, PushKind.Database, "o/r"));
            // The warning names the file that gives the other kind away.
            Assert.Contains("looks like a database repository (it has Tables/dbo.T.sql)", PushRunner.MixedRepoWarning(dbRepo, PushKind.Server, "o/r"));
            Assert.Contains("server-objects repository", PushRunner.MixedRepoWarning(serverRepo, PushKind.Database, "o/r"));
            // A root file named Logins.sql and a non-.sql file under Logins/ don't count.
            Assert.Null(PushRunner.MixedRepoWarning(new[] { Blob("Logins.sql", "x"), Blob("Logins/readme.md", "x") }, PushKind.Database, "o/r"));
            // The warning relies on the two kinds owning no folder in common.
            Assert.Empty(ServerScripter.OwnedFolders.Intersect(DatabaseScripter.OwnedFolders));
        }
    }
}
