using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calralio.AsBuilt.Stubs;
using Xunit;

namespace Calralio.AsBuilt.Tests
{
    /// <summary>PushRunner and GitHubClient against the GitHub stand-in; a delegate stands in for the scripter.</summary>
    public class PushRunnerTests : IDisposable
    {
        readonly GitHubStandIn _gh = Support.StartGitHub();

        public void Dispose() { _gh.Dispose(); }

        /// <summary>
        /// repo is "owner/name". change adjusts the target before the run, and the scripter
        /// delegate returns scripted unchanged.
        /// </summary>
        PushResult Push(string repo, ScriptResult scripted, Action<PushTarget> change = null, bool dryRun = false, IProgress<string> progress = null, string token = null)
        {
            var target = new PushTarget { Owner = repo.Split('/')[0], Repo = repo.Split('/')[1], CommitMessage = "test" };
            if (change != null) change(target);
            // GetResult rethrows the task's own exception, not an AggregateException, so
            // Assert.Throws can name the exact type.
            return PushRunner.RunAsync(Support.Client(_gh, token), target, ct => scripted, progress, CancellationToken.None, dryRun).GetAwaiter().GetResult();
        }

        [Fact]
        public void CreatesCommitsAndPlansAgainstWhatIsThere()
        {
            // The repository doesn't exist yet. The non-ASCII character and CRLF must hash the
            // same on the next push for it to count as unchanged.
            var first = Push("octo/db", Support.Scripted("Tables/a.sql", "A ü\r\n", "Tables/b.sql", "B", "AgentJobs/j.sql", "J", "Views/v.sql", "V"));
            Assert.True(first.RepoCreated);
            Assert.Equal(4, first.Added);
            Assert.Equal("https://github.com/octo/db/commit/" + first.CommitSha, first.CommitUrl);
            Assert.Contains("README.md", _gh.Files("octo/db", "main").Keys);

            Assert.True(Push("octo/db", Support.Scripted("Tables/a.sql", "A ü\r\n", "Tables/b.sql", "B", "AgentJobs/j.sql", "J", "Views/v.sql", "V")).NoChanges);

            var next = Support.Scripted("Tables/a.sql", "A2", "Views/w.sql", "W");
            next.KeepPaths.Add("Tables/b.sql");
            next.UnmanagedFolders.Add("AgentJobs");
            var r = Push("octo/db", next);
            // a.sql is modified, w.sql added and v.sql deleted. The kept b.sql and the unmanaged
            // AgentJobs/j.sql count as nothing.
            Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { r.Added, r.Modified, r.Deleted, r.Unchanged });
            var files = _gh.Files("octo/db", "main");
            // Ordinal order keeps the comparison independent of culture.
            Assert.Equal(new[] { "AgentJobs/j.sql", "README.md", "Tables/a.sql", "Tables/b.sql", "Views/w.sql" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("A2", files["Tables/a.sql"]);
        }

        [Fact]
        public void FolderBranchDryRunAndEmptyRepository()
        {
            _gh.AddRepo("octo/empty", true, false);
            var dry = Push("octo/empty", Support.Scripted("Tables/a.sql", "A"), t => t.Folder = "x", dryRun: true);
            Assert.Equal(1, dry.Added);
            // A dry run plans but writes nothing, so the branch still has no files.
            Assert.Null(_gh.Files("octo/empty", "main"));

            // A push to a missing branch creates it, and the folder prefixes every scripted path.
            var r = Push("octo/empty", Support.Scripted("Tables/a.sql", "A"), t => { t.Folder = "one/two"; t.Branch = "schema"; });
            Assert.True(r.BranchCreated);
            Assert.Equal(new[] { "README.md", "one/two/Tables/a.sql" }, _gh.Files("octo/empty", "schema").Keys);
            Assert.Equal(new[] { "README.md" }, _gh.Files("octo/empty", "main").Keys);
        }

        [Fact]
        public void RefusesPublicMixedAndEmptyResults()
        {
            _gh.AddRepo("octo/open", false, true);
            Assert.Throws<PublicRepoException>(() => Push("octo/open", Support.Scripted("Tables/a.sql", "A")));
            // The same push goes through once public repositories are allowed.
            Assert.Equal(1, Push("octo/open", Support.Scripted("Tables/a.sql", "A"), t => t.AllowPublicRepo = true).Added);

            // octo/open now holds Tables/a.sql, so a server push into it is a mixed repository.
            Assert.Throws<MixedRepoException>(() => Push("octo/open", Support.Scripted("Logins/sa.sql", "L"), t => { t.Kind = PushKind.Server; t.AllowPublicRepo = true; }));
            Assert.Equal(1, Push("octo/open", Support.Scripted("Logins/sa.sql", "L"), t => { t.Kind = PushKind.Server; t.AllowPublicRepo = true; t.AllowMixedRepo = true; }).Added);

            // An empty scripting result is refused even with both overrides set.
            Assert.Throws<PushRefusedException>(() => Push("octo/open", new ScriptResult(), t => { t.AllowPublicRepo = true; t.AllowMixedRepo = true; }));
            // A repository name with a space is refused.
            Assert.Throws<PushRefusedException>(() => Push("octo/bad name", Support.Scripted("Tables/a.sql", "A")));
        }

        [Fact]
        public void RetriesWhenTheBranchMoves()
        {
            _gh.AddRepo("octo/busy", true, true);
            var moved = false;
            // Fires on the first "Committing..." only. The nested push passes no progress, so it
            // can't re-enter.
            var progress = new Progress(s =>
            {
                if (s != "Committing..." || moved) return;
                moved = true;
                // Someone else pushes between the plan and the branch update.
                Push("octo/busy", Support.Scripted("Views/other.sql", "O"));
            });
            var r = Push("octo/busy", Support.Scripted("Tables/a.sql", "A"), progress: progress);
            Assert.True(moved);
            Assert.Contains("Branch moved during push, retrying...", progress.Seen);
            // The retry plans again over the moved branch, so the other push's Views/other.sql is
            // deleted: Deleted is 1.
            Assert.Equal(1, r.Deleted);
            Assert.Equal(new[] { "README.md", "Tables/a.sql" }, _gh.Files("octo/busy", "main").Keys);
        }

        [Fact]
        public void BadTokenIsBadCredentials()
        {
            var ex = Assert.Throws<GitHubException>(() => Push("octo/db", Support.Scripted("Tables/a.sql", "A"), token: "nope"));
            Assert.True(ex.IsBadCredentials);
            Assert.StartsWith("STANDIN:", ex.RequestId);
        }

        [Fact]
        public void ListingCalls()
        {
            var gh = Support.Client(_gh);
            // 101 is one more than GitHub's largest page of 100, so all come back only if listing
            // follows pages.
            for (var i = 0; i < 101; i++) _gh.AddRepo("acme/r" + i.ToString("000"), true, false);
            Assert.Equal(new[] { "acme", "locked" }, gh.GetOrgLoginsAsync(CancellationToken.None).Result);
            var repos = gh.ListReposAsync("acme", false, CancellationToken.None).Result;
            Assert.Equal(101, repos.Count);
            // The zero-padded names sort, so r100 comes last.
            Assert.Equal("r100", repos.Last().Name);
            Assert.Equal(OrgAccess.Approved, gh.CheckOrgAccessAsync("acme", CancellationToken.None).Result);
            Assert.Equal(OrgAccess.NotApproved, gh.CheckOrgAccessAsync("locked", CancellationToken.None).Result);
            Assert.Equal(OrgAccess.Unknown, gh.CheckOrgAccessAsync("nobody", CancellationToken.None).Result);
            Assert.Equal(new[] { "locked" }, gh.OrgsNeedingApprovalAsync(CancellationToken.None).Result);

            // Wait wraps the failure in an AggregateException, hence InnerException.
            var refused = Assert.Throws<AggregateException>(() => gh.GetRepoAsync("locked", "x", CancellationToken.None).Wait()).InnerException as GitHubException;
            Assert.Equal("locked", refused.RestrictedOrg);
            Assert.StartsWith("The locked organization has not approved AsBuilt yet.", refused.Message);
            Assert.EndsWith("https://github.com/settings/applications", refused.Message);
        }

        /// <summary>
        /// Calls the action synchronously during Report. System.Progress&lt;T&gt; posts it
        /// elsewhere, so the nested push might not run before the commit.
        /// </summary>
        sealed class Progress : IProgress<string>
        {
            readonly Action<string> _on;
            public readonly List<string> Seen = new List<string>();
            public Progress(Action<string> on) { _on = on; }
            public void Report(string value) { Seen.Add(value); _on(value); }
        }
    }
}
