using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// Pushes a scripted tree to GitHub as ONE commit.
    ///
    /// It is written to be obvious about what it is about to do, to only
    /// create commits and never rewrite history, and to refuse rather than
    /// guess when it is unsure.
    /// </summary>
    public static class PushRunner
    {
        const int InlineContentLimit = 900000;

        static readonly Regex RepoNameRule = new Regex("^[A-Za-z0-9._-]{1,100}$");
        /// <summary>
        /// The owner must start with a letter or digit and is at most 39 characters long.
        /// </summary>
        static readonly Regex OwnerRule = new Regex("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,38})$");

        // ---------------------------------------------------------------------
        // Naming. A database name is not always a valid repository name, and
        // that needs telling at the moment they are typing rather than after
        // a failed push.
        // ---------------------------------------------------------------------

        public static bool IsValidRepoName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var n = name.Trim();
            // "." and ".." match the character rule but are rejected separately.
            return RepoNameRule.IsMatch(n) && n != "." && n != "..";
        }

        /// <summary>
        /// A safe suggestion from a database or server name: letters, digits,
        /// '.', '-' and '_' only, without leading or trailing '-' and '.'.
        /// </summary>
        public static string SuggestRepoName(string databaseName)
        {
            // Each run of disallowed characters becomes one '-', and edge '-' and '.' are trimmed,
            // so "My DB (prod)" becomes "My-DB-prod". The result is capped at the 100 characters
            // RepoNameRule allows.
            var cleaned = Regex.Replace(databaseName ?? "", @"[^A-Za-z0-9._-]+", "-").Trim('-', '.');
            // Names made only of symbols clean to nothing and fall back to a fixed name.
            if (cleaned.Length == 0) cleaned = "database-schema";
            return cleaned.Length <= 100 ? cleaned : cleaned.Substring(0, 100);
        }

        public static string DefaultServerCommitMessage(string server)
        {
            return "Server objects snapshot of " + server;
        }

        public static string DefaultCommitMessage(string server, string database)
        {
            return "Schema snapshot of " + database + " (" + server + ")";
        }

        // ---------------------------------------------------------------------
        // Push
        // ---------------------------------------------------------------------

        /// <summary>
        /// Scripts (via the supplied delegate), plans per-file against the
        /// repository in a single commit, never force-pushes, and refuses to
        /// push to a public repository unless told otherwise.
        ///
        /// The scripted files are produced BEFORE anything is created on
        /// GitHub, so a failure while scripting does not leave an empty
        /// repository behind.
        /// </summary>
        public static async Task<PushResult> RunAsync(
            GitHubClient gh,
            PushTarget target,
            Func<CancellationToken, ScriptResult> script,
            IProgress<string> progress,
            CancellationToken ct,
            bool dryRun = false)
        {
            Validate(target);
            var owner = target.Owner.Trim();
            var repoName = target.Repo.Trim();
            var result = new PushResult();

            Report(progress, "Checking GitHub...");
            var login = await gh.GetLoginAsync(ct).ConfigureAwait(false);
            // The owner is compared case-insensitively to the signed-in login. This picks between
            // creating under the user and creating under an organisation.
            var ownerIsUser = string.Equals(login, owner, StringComparison.OrdinalIgnoreCase);

            var repo = await gh.GetRepoAsync(owner, repoName, ct).ConfigureAwait(false);
            // The public-repository check runs before scripting and before any write, so a refusal
            // leaves the repository untouched.
            if (repo != null && !repo.IsPrivate && !target.AllowPublicRepo)
            {
                throw new PublicRepoException(repo.FullName + " is a PUBLIC repository. "
                    + "AsBuilt only pushes to private repositories unless you explicitly allow it.");
            }

            // A repository that already holds another kind of script is the
            // kind of thing that happens when a name is reused, or when the
            // database name and the server name are the same, and it is worth
            // saying.
            if (repo != null && !target.AllowMixedRepo)
            {
                // This only inspects the existing head. An empty repository yields null here and
                // passes the mixed-content check.
                var head = await TryHeadAsync(gh, owner, repoName,
                    BranchOrDefault(target, repo), ct).ConfigureAwait(false);
                if (head != null)
                {
                    var files = await ListTreeAsync(gh, owner, repoName, head, ct).ConfigureAwait(false);
                    var warning = MixedRepoWarning(files, target.Kind, repo.FullName);
                    if (warning != null) throw new MixedRepoException(warning);
                }
            }

            // Scripting happens before anything is created on GitHub. If this
            // throws, nothing has been changed there.
            var scripted = script(ct);
            result.Skipped = scripted.Skipped;
            result.ScriptedCount = scripted.Files.Count;

            // TreePlanner plans deletions for files the repository has and the script lacks, so an
            // empty script would plan the removal of everything. It is refused before any write.
            if (scripted.Files.Count == 0)
            {
                throw new PushRefusedException("Nothing was scripted, so nothing was pushed. "
                    + "An empty result would delete every scripted file in the repo, which is almost never what you want.");
            }

            if (dryRun)
            {
                // A dry run never creates the repository or branch. With no repository or no head,
                // the plan compares against a null existing list.
                var head = repo == null ? null : await TryHeadAsync(gh, owner, repoName,
                    BranchOrDefault(target, repo), ct).ConfigureAwait(false);
                var existing = head == null ? null : await ListTreeAsync(gh, owner, repoName, head, ct).ConfigureAwait(false);
                var plan = TreePlanner.Plan(existing, scripted, target.Folder);
                Fill(result, plan);
                result.NoChanges = plan.IsEmpty;
                // This stays null on a dry run when the repository does not exist yet.
                result.RepoUrl = repo == null ? null : repo.HtmlUrl;
                return result;
            }

            if (repo == null)
            {
                Report(progress, "Creating private repository " + owner + "/" + repoName + "...");
                repo = await gh.CreatePrivateRepoAsync(owner, repoName, ownerIsUser,
                    target.Description, ct).ConfigureAwait(false);
                result.RepoCreated = true;
            }
            result.RepoUrl = repo.HtmlUrl;

            var branch = BranchOrDefault(target, repo);
            var message = string.IsNullOrWhiteSpace(target.CommitMessage)
                ? "Schema snapshot" : target.CommitMessage.Trim();

            // A couple of retries for the common race: someone else pushed
            // between the tree read and the ref update. Anything more than
            // that and we say so rather than loop.
            const int attempts = 3;
            // Each attempt rereads the head and the tree, so a retry plans against the branch as
            // it stands then.
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                // A brand-new repository has no commit and no branch. The first
                // commit cannot be made over the API, so initialise it by
                // creating a commit through the contents API (which does make
                // its own commit but never rewrites anything), then work from
                // the real history from there on.
                var head = await EnsureBranchAsync(gh, owner, repoName, branch, repo, result, ct)
                    .ConfigureAwait(false);

                // The tree is read from the same head the commit will name as its parent, keeping
                // the plan, the base tree and the parent consistent.
                var baseTreeSha = await gh.GetCommitTreeAsync(owner, repoName, head, ct).ConfigureAwait(false);

                Report(progress, "Comparing with " + branch + "...");
                var existing = await ListTreeByTreeShaAsync(gh, owner, repoName, baseTreeSha, ct).ConfigureAwait(false);
                var plan = TreePlanner.Plan(existing, scripted, target.Folder);
                Fill(result, plan);

                if (plan.IsEmpty)
                {
                    result.NoChanges = true;
                    return result;
                }

                var newTree = baseTreeSha;
                // Changes are split into groups of at most 800 entries or about 2,000,000
                // characters. The limits are as passed to TreePlanner.Chunk. Each group becomes
                // one tree request layered on the previous one, so there is still only one commit.
                var chunks = TreePlanner.Chunk(plan.Changes, 800, 2000000);
                for (var c = 0; c < chunks.Count; c++)
                {
                    Report(progress, "Uploading changes (" + (c + 1) + " of " + chunks.Count + ")...");
                    var entries = new List<Dictionary<string, object>>();
                    // Blob uploads for large entries happen one at a time, in change order.
                    foreach (var change in chunks[c]) entries.Add(await ToEntryAsync(gh, owner, repoName, change, ct).ConfigureAwait(false));
                    // The first chunk's base is the repository's own tree;
                    // every later chunk builds on the one before it.
                    newTree = await gh.CreateTreeAsync(owner, repoName, newTree, entries, ct).ConfigureAwait(false);
                }

                Report(progress, "Committing...");
                var commit = await gh.CreateCommitAsync(owner, repoName,
                    BuildMessage(message, plan, scripted), newTree, head, ct).ConfigureAwait(false);

                // A false result means the ref no longer points at head, so the commit is left
                // unreferenced. The next attempt rereads the head and replans against it.
                if (await gh.UpdateBranchAsync(owner, repoName, branch, commit, ct).ConfigureAwait(false))
                {
                    result.CommitSha = commit;
                    result.CommitUrl = repo.HtmlUrl + "/commit/" + commit;
                    return result;
                }

                Report(progress, "Branch moved during push, retrying...");
            }

            throw new PushRefusedException("The branch kept changing while pushing. Try again in a moment.");
        }

        static string BranchOrDefault(PushTarget t, RepoInfo repo)
        {
            if (!string.IsNullOrWhiteSpace(t.Branch)) return t.Branch.Trim();
            // A repository reporting no default branch is treated as using "main".
            return string.IsNullOrEmpty(repo.DefaultBranch) ? "main" : repo.DefaultBranch;
        }

        // ---------------------------------------------------------------------
        // Branch and initialisation
        // ---------------------------------------------------------------------

        static async Task<string> EnsureBranchAsync(GitHubClient gh, string owner, string repo,
            string branch, RepoInfo info, PushResult result, CancellationToken ct)
        {
            // The branch may not exist yet: a brand-new repo, or an empty one.
            // Work out which, then either create the branch or initialise the
            // repository, and wait for it to show up.
            string head = null;
            // A repository created in this run is treated as already initialised, so the README
            // commit is never attempted for it. The loop then waits for its branch to appear.
            var initialized = result.RepoCreated;

            // The loop makes at most 6 tries, 1.5 seconds apart, so it waits about 9 seconds for a
            // new or empty repository to gain a branch before giving up.
            for (var spin = 0; spin < 6; spin++)
            {
                var empty = false;
                try
                {
                    head = await gh.GetBranchHeadAsync(owner, repo, branch, ct).ConfigureAwait(false);
                }
                catch (GitHubException ex) when (ex.Status == 409) // empty repository
                {
                    empty = true;
                }

                if (empty)
                {
                    // The empty repository is initialised at most once per call. Later spins only
                    // wait for the new commit to become visible.
                    if (!initialized)
                    {
                        await gh.InitializeEmptyRepoAsync(owner, repo,
                            "# " + repo + "\n\nDatabase schema scripts pushed by AsBuilt.\n", ct).ConfigureAwait(false);
                        initialized = true;
                    }
                    await Task.Delay(1500, ct).ConfigureAwait(false);
                    continue;
                }

                if (head != null) return head;

                // Branch not there.
                var baseBranch = string.IsNullOrEmpty(info.DefaultBranch) ? "main" : info.DefaultBranch;
                // When the wanted branch is the default branch itself, there is no other branch to
                // copy from, so the loop only waits.
                if (!string.Equals(baseBranch, branch, StringComparison.Ordinal))
                {
                    var baseHead = await TryHeadAsync(gh, owner, repo, baseBranch, ct).ConfigureAwait(false);

                    if (baseHead != null)
                    {
                        await gh.CreateBranchAsync(owner, repo, branch, baseHead, ct).ConfigureAwait(false);
                        result.BranchCreated = true;
                        // The new branch points at baseHead, so baseHead is the head to commit on
                        // top of.
                        return baseHead;
                    }
                }
                // No commit to base it on yet; wait and try again.
                await Task.Delay(1500, ct).ConfigureAwait(false);
                // This clears head so a later 409 spin does not carry a stale value.
                head = null;
            }

            throw new PushRefusedException("Could not find or create branch '" + branch + "' in "
                + owner + "/" + repo + ".");
        }

        // ---------------------------------------------------------------------
        // Mixed repositories - said before anything is written
        // ---------------------------------------------------------------------

        /// <summary>
        /// The saying of what is wrong when the folders about to be written
        /// into already hold another kind of script. Null when they do not.
        /// </summary>
        public static string MixedRepoWarning(IEnumerable<ExistingEntry> existing,
            PushKind kind, string repoName)
        {
            // The check looks for the other kind's folders. A server push is blocked by database
            // folders and a database push by server folders.
            var other = new HashSet<string>(kind == PushKind.Server
                    ? DatabaseScripter.OwnedFolders
                    : ServerScripter.OwnedFolders,
                StringComparer.Ordinal);

            string found = null;
            foreach (var e in existing ?? new ExistingEntry[0])
            {
                if (e == null || e.Type != "blob" || e.Path == null) continue;
                // Only .sql blobs count, so a README or other files in such a folder do not
                // trigger the warning.
                if (!e.Path.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) continue;
                var segments = e.Path.Split('/');
                // The loop looks only at directory segments. A file named like an owned folder
                // does not count; for "Tables/x.sql" only "Tables" is checked.
                for (var i = 0; i < segments.Length - 1; i++) // the folders, not the file name
                {
                    if (other.Contains(segments[i])) { found = e.Path; break; }
                }
                if (found != null) break;
            }

            if (found == null) return null;

            return kind == PushKind.Server
                ? repoName + " looks like a database repository (it has " + found
                    + "). Server objects are meant to live in their own repository, "
                    + "so access to logins and linked servers can be granted separately."
                : repoName + " looks like a server-objects repository (it has " + found
                    + "). Database scripts are meant to live in their own repository.";
        }

        // ---------------------------------------------------------------------
        // Tree reading and blob upload
        // ---------------------------------------------------------------------

        static async Task<string> TryHeadAsync(GitHubClient gh, string owner, string repo, string branch, CancellationToken ct)
        {
            try { return await gh.GetBranchHeadAsync(owner, repo, branch, ct).ConfigureAwait(false); }
            catch (GitHubException ex) when (ex.Status == 409) { return null; }
        }

        static async Task<List<ExistingEntry>> ListTreeAsync(GitHubClient gh, string owner, string repo,
            string commitSha, CancellationToken ct)
        {
            var treeSha = await gh.GetCommitTreeAsync(owner, repo, commitSha, ct).ConfigureAwait(false);
            return await ListTreeByTreeShaAsync(gh, owner, repo, treeSha, ct).ConfigureAwait(false);
        }

        static async Task<List<ExistingEntry>> ListTreeByTreeShaAsync(GitHubClient gh, string owner, string repo,
            string treeSha, CancellationToken ct)
        {
            var listing = await gh.GetTreeRecursiveAsync(owner, repo, treeSha, ct).ConfigureAwait(false);
            // A truncated listing would make files look absent and be planned as additions or left
            // out of deletions. The push refuses instead of planning from a partial tree.
            if (listing.Truncated)
            {
                throw new PushRefusedException("The repository is too large for GitHub to list in one call. "
                    + "Push this database to its own repository or a dedicated folder.");
            }
            return listing.Entries;
        }

        static async Task<Dictionary<string, object>> ToEntryAsync(GitHubClient gh, string owner, string repo,
            TreeChange c, CancellationToken ct)
        {
            var entry = new Dictionary<string, object>
            {
                { "path", c.Path },
                { "mode", "100644" },
                { "type", "blob" },
            };

            if (c.IsDelete)
            {
                // A tree entry with a null sha removes the path from the new tree. The mode and
                // type are still sent alongside it.
                entry["sha"] = null;   // GitHub's way to mean "remove this path"
                return entry;
            }

            // Content longer than InlineContentLimit characters is uploaded as a separate blob and
            // referenced by sha. Shorter content rides inline in the tree request, which keeps
            // each request body bounded.
            if (c.Content.Length > InlineContentLimit)
            {
                entry["sha"] = await gh.CreateBlobAsync(owner, repo, c.Content, ct).ConfigureAwait(false);
            }
            else
            {
                // Sent inline; no base64 needed for text.
                entry["content"] = c.Content;
            }
            return entry;
        }

        // ---------------------------------------------------------------------
        // Commit message
        // ---------------------------------------------------------------------

        static string BuildMessage(string message, TreePlan plan, ScriptResult scripted)
        {
            var sb = new StringBuilder(message);
            sb.Append("\n\n");
            sb.Append(plan.Added + " added, " + plan.Modified + " modified, " + plan.Deleted + " deleted.");
            if (scripted.Skipped.Count > 0)
            {
                sb.Append("\n\nNot scripted:\n");
                var shown = 0;
                foreach (var s in scripted.Skipped)
                {
                    // Exactly 50 skipped names are listed. The 51st triggers the summary and stops
                    // the loop, so 53 skipped objects give 50 lines and then "...and 3 more".
                    if (++shown > 50) { sb.Append("...and " + (scripted.Skipped.Count - 50) + " more\n"); break; }
                    sb.Append("- " + s + "\n");
                }
            }
            // Trailing newlines from the skipped list are trimmed before the fixed footer is
            // added.
            return sb.ToString().TrimEnd() + "\n\nPushed by AsBuilt (Calralio).";
        }

        static void Fill(PushResult r, TreePlan p)
        {
            r.Added = p.Added;
            r.Modified = p.Modified;
            r.Deleted = p.Deleted;
            r.Unchanged = p.Unchanged;
        }

        static void Validate(PushTarget t)
        {
            if (t == null) throw new ArgumentNullException("t");
            // Owner and repo are checked in trimmed form, matching how RunAsync trims them before
            // use.
            if (string.IsNullOrWhiteSpace(t.Owner) || !OwnerRule.IsMatch(t.Owner.Trim()))
            {
                throw new PushRefusedException("Owner must be a GitHub user or organization name.");
            }
            if (string.IsNullOrWhiteSpace(t.Repo) || !RepoNameRule.IsMatch(t.Repo.Trim()))
            {
                throw new PushRefusedException("Repository names may use letters, digits, '.', '-' and '_' (up to 100).");
            }
            if (t.Repo.Trim() == "." || t.Repo.Trim() == "..")
            {
                throw new PushRefusedException("That is not a valid repository name.");
            }
            if (!string.IsNullOrWhiteSpace(t.Branch))
            {
                // Plumbing, enough to keep a bad name out of the request. GitHub
                // would refuse it anyway; this just says so sooner.
                if (t.Branch.Contains("..") || t.Branch.Contains(" ") || t.Branch.StartsWith("/") || t.Branch.EndsWith("/"))
                    throw new PushRefusedException("That is not a valid branch name.");
            }
            // This writes the normalised folder back onto the caller's target, so later planning
            // uses the normalised form.
            t.Folder = ScriptText.NormalizeFolder(t.Folder);
        }

        static void Report(IProgress<string> p, string s) { if (p != null) p.Report(s); }
    }

    public sealed class ServerScriptSettings
    {
        /// <summary>Include password hashes. Off by default.</summary>
        public bool IncludePasswordHashes;
    }
}
