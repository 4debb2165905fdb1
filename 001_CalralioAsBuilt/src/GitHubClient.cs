using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// Talks to the GitHub REST API.
    ///
    /// The commit work does not run `git`. The Git Data API creates blobs, a tree
    /// and a commit over HTTPS, and then the branch is moved to that commit.
    ///
    /// Every call runs on the user's own token.
    /// </summary>
    public sealed class GitHubClient
    {
        public const string DefaultApiBase = "https://api.github.com";

        readonly string _token;
        readonly string _userAgent;
        readonly string _apiBase;

        public GitHubClient(string token, string userAgent, string apiBase = null)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("A GitHub token is required.");
            _token     = token.Trim();
            _userAgent = string.IsNullOrWhiteSpace(userAgent) ? "AsBuilt" : userAgent;
            _apiBase   = string.IsNullOrWhiteSpace(apiBase) ? DefaultApiBase : apiBase.Trim().TrimEnd('/');
        }

        // An OAuth-App-restricted organization refuses a credential it has not approved.
        // GitHub reports that with a message naming the organization.
        static readonly Regex RestrictionMessage = new Regex(
            "the `([^`]+)` organization has enabled OAuth App access restrictions",
            RegexOptions.IgnoreCase
        );

        // One client for the whole process. A client per GitHubClient wastes sockets,
        // and several clients alive at once would otherwise multiply connections.
        static readonly HttpClient Http = CreateHttp();

        static HttpClient CreateHttp()
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        }

        // ---- identity ----------------------------------------------------

        public async Task<string> GetLoginAsync(CancellationToken ct)
        {
            var doc = Json.ReadObject(await SendAsync(HttpMethod.Get, "/user", null, ct).ConfigureAwait(false));
            return Json.Str(doc, "login");
        }

        public async Task<List<string>> GetOrgLoginsAsync(CancellationToken ct)
        {
            var result = new List<string>();
            try
            {
                var text = await SendAsync(HttpMethod.Get, "/user/orgs?per_page=100", null, ct).ConfigureAwait(false);
                foreach (var item in Json.ReadArray(text))
                {
                    var org = Json.Str(item as Dictionary<string, object>, "login");
                    if (!string.IsNullOrEmpty(org)) result.Add(org);
                }
            }
            catch (GitHubException) { }
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>Reads one repository of the organization to learn whether it refuses this app.</summary>
        public async Task<OrgAccess> CheckOrgAccessAsync(string org, CancellationToken ct)
        {
            try
            {
                await SendAsync(HttpMethod.Get, "/orgs/" + Esc(org) + "/repos?per_page=1", null, ct).ConfigureAwait(false);
                return OrgAccess.Approved;
            }
            catch (GitHubException e) when (e.RestrictedOrg != null)
            {
                return OrgAccess.NotApproved;
            }
            catch (GitHubException)
            {
                return OrgAccess.Unknown;
            }
        }

        /// <summary>
        /// Finds which of the user's organizations still need OAuth App access approved.
        ///
        /// The user's organizations are listed first, then each one is asked for a
        /// repository to learn whether GitHub refuses us there.
        ///
        /// /user/memberships/orgs can itself be refused outright, so it is only an extra
        /// source of organization names, never the basis of the list.
        /// </summary>
        public async Task<List<string>> OrgsNeedingApprovalAsync(CancellationToken ct)
        {
            var orgs = await GetOrgLoginsAsync(ct).ConfigureAwait(false);
            var seen = new HashSet<string>(orgs, StringComparer.OrdinalIgnoreCase);

            try
            {
                var text = await SendAsync(HttpMethod.Get,
                    "/user/memberships/orgs?state=active&per_page=100", null, ct).ConfigureAwait(false);
                foreach (var item in Json.ReadArray(text))
                {
                    var org = Json.Str(Json.Obj(item as Dictionary<string, object>, "organization"), "login");
                    if (!string.IsNullOrEmpty(org)) seen.Add(org);
                }
            }
            catch (GitHubException) { }

            var blocked = new List<string>();
            // The set holds names from both listings, with case ignored, so each organization is
            // checked once.
            foreach (var org in seen)
            {
                // Organizations are asked one after another, so a user in many organizations makes
                // one request per organization.
                if (await CheckOrgAccessAsync(org, ct).ConfigureAwait(false) == OrgAccess.NotApproved)
                    blocked.Add(org);
            }
            blocked.Sort(StringComparer.OrdinalIgnoreCase);
            return blocked;
        }

        // ---- repositories ------------------------------------------------

        /// <summary>
        /// Lists the repositories of a user or an organization, for the picker.
        ///
        /// An organization is listed with type=all, which is every repository in it.
        /// For a user, affiliation=owner limits /user/repos to repositories the user owns.
        /// </summary>
        public async Task<List<RepoInfo>> ListReposAsync(string owner, bool ownerIsUser, CancellationToken ct, int maxRepos = 1000)
        {
            var result = new List<RepoInfo>();
            var basePath = ownerIsUser
                ? "/user/repos?affiliation=owner&sort=full_name&per_page=100"
                : "/orgs/" + Esc(owner) + "/repos?type=all&sort=full_name&per_page=100";

            // Pages of 100 are read until a short page comes back or maxRepos is reached; the last
            // page may push the count past maxRepos by up to 99.
            for (var page = 1; result.Count < maxRepos; page++)
            {
                var text = await SendAsync(HttpMethod.Get, basePath + "&page=" + page, null, ct).ConfigureAwait(false);
                var items = Json.ReadArray(text);
                foreach (var item in items)
                {
                    var obj = item as Dictionary<string, object>;
                    if (obj != null) result.Add(ToRepo(obj));
                }
                // A full page can be the last one, which costs one more request that returns an
                // empty array.
                if (items.Count < 100) break;
            }
            // The API's full_name order includes the owner, so the list is sorted again by bare
            // name for the picker.
            result.Sort(delegate(RepoInfo a, RepoInfo b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>Null when the repository does not exist or is not visible to us.</summary>
        public async Task<RepoInfo> GetRepoAsync(string owner, string repo, CancellationToken ct)
        {
            try
            {
                var text = await SendAsync(HttpMethod.Get, RepoPath(owner, repo), null, ct).ConfigureAwait(false);
                return ToRepo(Json.ReadObject(text));
            }
            catch (GitHubException e) when (e.Status == 404)
            {
                return null;
            }
        }

        /// <summary>Private, with an initial commit so the Git Data API has a branch to extend.</summary>
        public async Task<RepoInfo> CreatePrivateRepoAsync(string owner, string repo, bool ownerIsUser, string description, CancellationToken ct)
        {
            var body = new Dictionary<string, object>
            {
                { "name", repo },
                { "private", true },
                { "auto_init", true },
                { "description", description ?? "" }
            };

            var path = ownerIsUser ? "/user/repos" : "/orgs/" + Esc(owner) + "/repos";
            try
            {
                var text = await SendAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
                return ToRepo(Json.ReadObject(text));
            }
            catch (GitHubException e) when (e.Status == 422)
            {
                // 422 is also "name already exists", and a taken name may belong to a
                // private repository this sign-in cannot see.
                throw new GitHubException(422,
                    "GitHub would not create " + owner + "/" + repo + ". If a repo with that name " +
                    "already exists, this sign-in cannot see it: ask for access or pick another name. " +
                    "GitHub said: " + e.Message);
            }
            catch (GitHubException e) when (!ownerIsUser && e.RestrictedOrg == null && (e.Status == 403 || e.Status == 404))
            {
                // A restriction error already carries its own explanation.
                throw new GitHubException(e.Status,
                    "Cannot create repositories in the '" + owner + "' organization. " +
                    "You may lack permission to create repos there, or the organization restricts " +
                    "third-party app access and an owner must approve AsBuilt. GitHub said: " + e.Message);
            }
        }

        /// <summary>Writes a single README.md so the repo has a branch. The message is ours, not the user's.</summary>
        public async Task InitializeEmptyRepoAsync(string owner, string repo, string readme, CancellationToken ct)
        {
            var body = new Dictionary<string, object>
            {
                { "message", "Initialize repository" },
                { "content", Convert.ToBase64String(ScriptText.ToBytes(readme)) }
            };
            await SendAsync(HttpMethod.Put, RepoPath(owner, repo) + "/contents/README.md", body, ct)
                .ConfigureAwait(false);
        }

        // ---- branches and commits ------------------------------------------

        /// <summary>Null when the branch does not exist.</summary>
        public async Task<string> GetBranchHeadAsync(string owner, string repo, string branch, CancellationToken ct)
        {
            try
            {
                // The ref endpoint takes the branch with its slashes intact, so each segment is
                // escaped separately rather than the whole name at once.
                var text = await SendAsync(HttpMethod.Get, RepoPath(owner, repo) + "/git/ref/heads/" + EscPath(branch), null, ct).ConfigureAwait(false);
                // GitHub answers a partial name with an array of refs that begin with it; only an
                // object means this exact branch exists.
                if (text.TrimStart().StartsWith("[")) return null; // prefix match - no such exact ref
                var doc = Json.ReadObject(text);
                return Json.Str(Json.Obj(doc, "object"), "sha");
            }
            catch (GitHubException e) when (e.Status == 404)
            {
                return null;
            }
        }

        public async Task CreateBranchAsync(string owner, string repo, string branch, string sha, CancellationToken ct)
        {
            var body = new Dictionary<string, object>
            {
                { "ref", "refs/heads/" + branch },
                { "sha", sha }
            };
            await SendAsync(HttpMethod.Post, RepoPath(owner, repo) + "/git/refs", body, ct).ConfigureAwait(false);
        }

        /// <summary>Returns the commit's own tree SHA, which is what makes "no change" cheap to discover.</summary>
        public async Task<string> GetCommitTreeAsync(string owner, string repo, string commitSha, CancellationToken ct)
        {
            var text = await SendAsync(HttpMethod.Get, RepoPath(owner, repo) + "/git/commits/" + Esc(commitSha), null, ct).ConfigureAwait(false);
            var doc = Json.ReadObject(text);
            return Json.Str(Json.Obj(doc, "tree"), "sha");
        }

        public async Task<TreeListing> GetTreeRecursiveAsync(string owner, string repo, string treeSha, CancellationToken ct)
        {
            var text = await SendAsync(HttpMethod.Get, RepoPath(owner, repo) + "/git/trees/" + Esc(treeSha) + "?recursive=1", null, ct).ConfigureAwait(false);
            var doc = Json.ReadObject(text);
            var listing = new TreeListing { Truncated = Json.Bool(doc, "truncated") };
            object treeObj;
            if (doc.TryGetValue("tree", out treeObj) && treeObj is ArrayList)
            {
                foreach (var item in (ArrayList)treeObj)
                {
                    var entry = item as Dictionary<string, object>;
                    if (entry == null) continue;
                    listing.Entries.Add(new ExistingEntry
                    {
                        Path = Json.Str(entry, "path"),
                        Sha  = Json.Str(entry, "sha"),
                        Type = Json.Str(entry, "type")
                    });
                }
            }
            return listing;
        }

        public async Task<string> CreateBlobAsync(string owner, string repo, string content, CancellationToken ct)
        {
            var body = new Dictionary<string, object>
            {
                { "content", Convert.ToBase64String(ScriptText.ToBytes(content)) },
                { "encoding", "base64" }
            };
            var text = await SendAsync(HttpMethod.Post, RepoPath(owner, repo) + "/git/blobs", body, ct).ConfigureAwait(false);
            return Json.Str(Json.ReadObject(text), "sha");
        }

        public async Task<string> CreateTreeAsync(string owner, string repo, string baseTree,
            List<Dictionary<string, object>> entries, CancellationToken ct)
        {
            var body = new Dictionary<string, object> { { "tree", entries } };
            // Without base_tree the new tree holds only the given entries, so every path not
            // listed is dropped from the commit.
            if (!string.IsNullOrEmpty(baseTree)) body["base_tree"] = baseTree;
            var text = await SendAsync(HttpMethod.Post, RepoPath(owner, repo) + "/git/trees", body, ct).ConfigureAwait(false);
            return Json.Str(Json.ReadObject(text), "sha");
        }

        public async Task<string> CreateCommitAsync(string owner, string repo, string message, string treeSha, string parentSha, CancellationToken ct)
        {
            var body = new Dictionary<string, object>
            {
                { "message", message },
                { "tree", treeSha },
                { "parents", new[] { parentSha } }
            };
            var text = await SendAsync(HttpMethod.Post, RepoPath(owner, repo) + "/git/commits", body, ct).ConfigureAwait(false);
            return Json.Str(Json.ReadObject(text), "sha");
        }

        /// <summary>Fast-forward only: force:false refuses a history this session did not create.</summary>
        public async Task<bool> UpdateBranchAsync(string owner, string repo, string branch, string sha, CancellationToken ct)
        {
            var body = new Dictionary<string, object>
            {
                { "sha", sha },
                { "force", false }
            };
            try
            {
                await SendAsync(new HttpMethod("PATCH"), RepoPath(owner, repo) + "/git/refs/heads/" + EscPath(branch), body, ct).ConfigureAwait(false);
                return true;
            }
            catch (GitHubException e) when (e.Status == 422)
            {
                // Not a fast-forward: someone, somewhere, pushed to the branch first.
                return false;
            }
        }

        // ---- transport -----------------------------------------------------

        async Task<string> SendAsync(HttpMethod method, string path, object body, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(method, _apiBase + path))
            {
                // Every request carries the user's token as a bearer credential; nothing here is
                // sent without it.
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
                req.Headers.TryAddWithoutValidation("X-GitHub-Api-Version", "2022-11-28");
                req.Headers.TryAddWithoutValidation("User-Agent", _userAgent);

                if (body != null)
                    req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");

                // The shared client's 120-second timeout applies on top of ct, so a stalled call
                // fails even if ct is never cancelled.
                using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // The body is read on failure too, because the error message and restriction
                    // text come from it.
                    var text = resp.Content == null ? "" : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode) return text;

                    // A restriction is checked before any other reading of the status, because
                    // GitHub can refuse with 403 or 404 and only the body tells it apart.
                    var restriction = RestrictedOrgFrom(text);
                    var ex = restriction != null
                        ? new GitHubException((int)resp.StatusCode, OrgApproval.Explain(restriction), restriction)
                        : new GitHubException((int)resp.StatusCode, Describe(resp, text));

                    // These identify a request to whoever reads the log afterwards.
                    IEnumerable<string> ids;
                    if (resp.Headers.TryGetValues("X-GitHub-Request-Id", out ids))
                    {
                        ex.FromGitHub = true;
                        // Only the first request id is kept when the header repeats.
                        foreach (var id in ids) { ex.RequestId = id; break; }
                    }
                    // Best effort: a body that is not a JSON object leaves ApiMessage null instead
                    // of hiding the HTTP error being raised.
                    try { ex.ApiMessage = Json.Str(Json.ReadObject(text), "message"); } catch { }

                    throw ex;
                }
            }
        }

        /// <summary>
        /// The organization, from a response that names it - or "this" when GitHub
        /// refused without naming one.
        ///
        /// GitHub's message reads "... the `org` organization has enabled OAuth App
        /// access restrictions ...". The phrase also appears without a named
        /// organization, so it is matched as well and reported as "this".
        /// </summary>
        static string RestrictedOrgFrom(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;

            var m = RestrictionMessage.Match(body);
            if (m.Success) return m.Groups[1].Value;

            // Reported as "this" so a caller still treats the refusal as a restriction even
            // without an organization name.
            return body.IndexOf("OAuth App access restrictions", StringComparison.OrdinalIgnoreCase) < 0
                ? null
                : "this";
        }

        static string Describe(HttpResponseMessage resp, string text)
        {
            var status = (int)resp.StatusCode;
            string message = null;
            try { message = Json.Str(Json.ReadObject(text), "message"); } catch { }

            if (status == 401) return "GitHub rejected the sign-in (401). Sign in to GitHub again.";

            if (status == 403 || status == 429)
            {
                IEnumerable<string> remaining;
                // A 403 or 429 is called a rate limit only when the remaining count is exactly
                // "0"; otherwise GitHub's own message is used.
                if (resp.Headers.TryGetValues("X-RateLimit-Remaining", out remaining))
                {
                    foreach (var r in remaining)
                        if (r == "0") return "GitHub API rate limit reached. Try again in a few minutes.";
                }
            }

            return string.IsNullOrEmpty(message) ? "GitHub returned HTTP " + status + "." : message + " (HTTP " + status + ")";
        }

        static RepoInfo ToRepo(Dictionary<string, object> o)
        {
            return new RepoInfo
            {
                Name          = Json.Str(o, "name"),
                FullName      = Json.Str(o, "full_name"),
                HtmlUrl       = Json.Str(o, "html_url"),
                DefaultBranch = Json.Str(o, "default_branch"),
                IsPrivate     = Json.Bool(o, "private")
            };
        }

        static string RepoPath(string owner, string repo) { return "/repos/" + Esc(owner) + "/" + Esc(repo); }

        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        /// <summary>
        /// Slashes stay as path separators, so a branch such as feature/x maps to heads/feature/x
        /// and not to heads/feature%2Fx.
        /// </summary>
        static string EscPath(string s)
        {
            var parts = (s ?? "").Split('/');
            for (var i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }
    }
}
