// Stand-in for GitHub's REST API (api.github.com), for machines that cannot reach GitHub: only the
// endpoints AsBuilt's GitHubClient calls, on 127.0.0.1, with real git objects (blob, tree and commit
// SHA-1 as git computes them), bearer tokens, organisations (one may refuse with GitHub's OAuth App
// access-restriction message), private, public and empty repositories, and fast-forward-only
// branch updates. Every answer carries X-GitHub-Request-Id.
//
//   mono github-standin.exe --port 8765 --user octo --token t0ken [--org acme] [--restricted-org locked]
//        [--private octo/old] [--public octo/open] [--empty octo/blank]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Calralio.AsBuilt.Stubs
{
    public sealed class GitHubStandIn : IDisposable
    {
        sealed class Repo
        {
            public string Owner, Name, DefaultBranch = "main";
            public bool Private;
            public readonly Dictionary<string, string> Heads = new Dictionary<string, string>(StringComparer.Ordinal);
            public string FullName { get { return Owner + "/" + Name; } }
        }

        sealed class Entry
        {
            public string Mode, Type, Sha;
        }

        sealed class Commit
        {
            public string Tree, Message;
            public List<string> Parents = new List<string>();
        }

        readonly HttpListener _listener = new HttpListener();
        readonly object _gate = new object();
        readonly Dictionary<string, byte[]> _blobs = new Dictionary<string, byte[]>();
        readonly Dictionary<string, SortedDictionary<string, Entry>> _trees = new Dictionary<string, SortedDictionary<string, Entry>>();
        readonly Dictionary<string, Commit> _commits = new Dictionary<string, Commit>();
        readonly List<Repo> _repos = new List<Repo>();
        readonly List<string> _orgs = new List<string>();
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        int _requests;

        public string User = "octo";
        public string Token = "t0ken";
        public string RestrictedOrg;
        public TextWriter Out = Console.Out;
        public int Port { get; private set; }
        public string ApiUrl { get { return "http://127.0.0.1:" + Port; } }

        public static int Main(string[] args)
        {
            var port = 8765;
            var gh = new GitHubStandIn();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(v); break;
                    case "--user": gh.User = v; break;
                    case "--token": gh.Token = v; break;
                    case "--org": gh.AddOrg(v); break;
                    case "--restricted-org": gh.AddOrg(v); gh.RestrictedOrg = v; break;
                    case "--private": gh.AddRepo(v, true, true); break;
                    case "--public": gh.AddRepo(v, false, true); break;
                    case "--empty": gh.AddRepo(v, true, false); break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }
            gh.Start(port);
            Console.WriteLine("GitHub stand-in on " + gh.ApiUrl + " for " + gh.User + " (token " + gh.Token + "). Ctrl+C ends it.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void AddOrg(string org) { lock (_gate) _orgs.Add(org); }

        /// <summary>An existing repository "owner/name"; with initialized, a first commit holding README.md.</summary>
        public void AddRepo(string fullName, bool isPrivate, bool initialized)
        {
            var parts = fullName.Split('/');
            lock (_gate)
            {
                var r = new Repo { Owner = parts[0], Name = parts[1], Private = isPrivate };
                _repos.Add(r);
                if (initialized) r.Heads["main"] = CommitFiles(null, "Initial commit", "README.md", "# " + r.Name + "\n");
            }
        }

        /// <summary>The files on a branch, path to text; null when there is no such repository or branch.</summary>
        public Dictionary<string, string> Files(string fullName, string branch)
        {
            lock (_gate)
            {
                var repo = _repos.FirstOrDefault(r => Same(r.FullName, fullName));
                string head;
                if (repo == null || !repo.Heads.TryGetValue(branch, out head)) return null;
                return Flatten(_commits[head].Tree).ToDictionary(f => f.Key, f => Encoding.UTF8.GetString(_blobs[f.Value]));
            }
        }

        public void Start(int port)
        {
            Port = port;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "GitHub stand-in" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                int status;
                object body;
                try
                {
                    lock (_gate) status = Handle(ctx.Request, out body);
                }
                catch (Exception ex)
                {
                    status = 500;
                    body = Message(ex.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(_json.Serialize(body));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.Headers["X-GitHub-Request-Id"] = "STANDIN:" + Interlocked.Increment(ref _requests);
                try
                {
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch { }
                Log(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status);
            }
        }

        void Log(string line)
        {
            lock (Out) { Out.WriteLine(line); Out.Flush(); }
        }

        static Dictionary<string, object> Message(string text)
        {
            return new Dictionary<string, object> { { "message", text }, { "documentation_url", "https://docs.github.com/rest" } };
        }

        int Handle(HttpListenerRequest req, out object body)
        {
            var auth = req.Headers["Authorization"] ?? "";
            var token = auth.StartsWith("Bearer ") || auth.StartsWith("token ") ? auth.Substring(auth.IndexOf(' ') + 1).Trim() : null;
            if (token != Token)
            {
                body = Message("Bad credentials");
                return 401;
            }
            Dictionary<string, object> input = null;
            if (req.HasEntityBody)
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    input = _json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());

            var path = req.Url.AbsolutePath.TrimEnd('/');
            var seg = path.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
            var page = int.Parse(req.QueryString["page"] ?? "1");
            var perPage = int.Parse(req.QueryString["per_page"] ?? "30");
            var m = req.HttpMethod;

            if (m == "GET" && path == "/user") { body = new Dictionary<string, object> { { "login", User } }; return 200; }
            if (m == "GET" && path == "/user/orgs") { body = _orgs.Select(o => new Dictionary<string, object> { { "login", o } }).ToList(); return 200; }
            if (m == "GET" && path == "/user/memberships/orgs")
            {
                body = _orgs.Select(o => new Dictionary<string, object> { { "state", "active" }, { "organization", new Dictionary<string, object> { { "login", o } } } }).ToList();
                return 200;
            }
            if (m == "GET" && (path == "/user/repos" || (seg.Length == 3 && seg[0] == "orgs" && seg[2] == "repos")))
            {
                var owner = seg[0] == "orgs" ? seg[1] : User;
                if (seg[0] == "orgs" && !IsMine(owner)) { body = Message("Not Found"); return 404; }
                if (Refused(owner, out body)) return 403;
                body = _repos.Where(r => Same(r.Owner, owner)).OrderBy(r => r.FullName, StringComparer.OrdinalIgnoreCase)
                    .Skip((page - 1) * perPage).Take(perPage).Select(RepoJson).ToList();
                return 200;
            }
            if (m == "POST" && (path == "/user/repos" || (seg.Length == 3 && seg[0] == "orgs" && seg[2] == "repos")))
            {
                var owner = seg[0] == "orgs" ? seg[1] : User;
                if (!IsMine(owner)) { body = Message("Not Found"); return 404; }
                if (Refused(owner, out body)) return 403;
                var name = (string)input["name"];
                if (_repos.Any(r => Same(r.Owner, owner) && Same(r.Name, name)))
                {
                    body = Message("Repository creation failed.");
                    return 422;
                }
                var repo = new Repo { Owner = owner, Name = name, Private = input.ContainsKey("private") && (bool)input["private"] };
                _repos.Add(repo);
                if (input.ContainsKey("auto_init") && (bool)input["auto_init"])
                    repo.Heads["main"] = CommitFiles(null, "Initial commit", "README.md", "# " + name + "\n\n" + input["description"] + "\n");
                Log("  created " + (repo.Private ? "private" : "public") + " repository " + repo.FullName);
                body = RepoJson(repo);
                return 201;
            }
            if (seg.Length >= 3 && seg[0] == "repos") return HandleRepo(m, seg, input, out body);
            body = Message("Not Found");
            return 404;
        }

        int HandleRepo(string m, string[] seg, Dictionary<string, object> input, out object body)
        {
            var repo = _repos.FirstOrDefault(r => Same(r.Owner, seg[1]) && Same(r.Name, seg[2]));
            if (Refused(seg[1], out body)) return 403;
            if (repo == null || (repo.Private && !IsMine(repo.Owner))) { body = Message("Not Found"); return 404; }
            var rest = string.Join("/", seg.Skip(3));

            if (m == "GET" && rest == "") { body = RepoJson(repo); return 200; }
            if (m == "PUT" && rest.StartsWith("contents/"))
            {
                var file = rest.Substring("contents/".Length);
                string head;
                repo.Heads.TryGetValue(repo.DefaultBranch, out head);
                if (head != null && Flatten(_commits[head].Tree).ContainsKey(file) && !input.ContainsKey("sha"))
                {
                    body = Message("Invalid request.\n\n\"sha\" wasn't supplied.");
                    return 422;
                }
                var text = Encoding.UTF8.GetString(Convert.FromBase64String((string)input["content"]));
                var sha = CommitFiles(head, (string)input["message"], file, text);
                repo.Heads[repo.DefaultBranch] = sha;
                body = new Dictionary<string, object> { { "commit", new Dictionary<string, object> { { "sha", sha } } } };
                return 201;
            }
            if (!rest.StartsWith("git/")) { body = Message("Not Found"); return 404; }
            rest = rest.Substring(4);

            if (m == "GET" && rest.StartsWith("ref/heads/"))
            {
                if (repo.Heads.Count == 0) { body = Message("Git Repository is empty."); return 409; }
                var branch = rest.Substring("ref/heads/".Length);
                if (!repo.Heads.ContainsKey(branch)) { body = Message("Not Found"); return 404; }
                body = RefJson(branch, repo.Heads[branch]);
                return 200;
            }
            if (m == "POST" && rest == "refs")
            {
                var name = ((string)input["ref"]).Substring("refs/heads/".Length);
                if (repo.Heads.ContainsKey(name)) { body = Message("Reference already exists"); return 422; }
                if (!_commits.ContainsKey((string)input["sha"])) { body = Message("Object does not exist"); return 422; }
                repo.Heads[name] = (string)input["sha"];
                Log("  created branch " + name + " in " + repo.FullName);
                body = RefJson(name, repo.Heads[name]);
                return 201;
            }
            if (m == "PATCH" && rest.StartsWith("refs/heads/"))
            {
                var branch = rest.Substring("refs/heads/".Length);
                var sha = (string)input["sha"];
                string old;
                if (!repo.Heads.TryGetValue(branch, out old)) { body = Message("Reference does not exist"); return 422; }
                if (!_commits.ContainsKey(sha)) { body = Message("Object does not exist"); return 422; }
                if (!IsAncestor(old, sha)) { body = Message("Update is not a fast forward"); return 422; }
                repo.Heads[branch] = sha;
                LogChanges(repo, branch, old, sha);
                body = RefJson(branch, sha);
                return 200;
            }
            if (m == "GET" && rest.StartsWith("commits/") && _commits.ContainsKey(rest.Substring(8)))
            {
                var c = _commits[rest.Substring(8)];
                body = new Dictionary<string, object>
                {
                    { "sha", rest.Substring(8) }, { "message", c.Message },
                    { "tree", new Dictionary<string, object> { { "sha", c.Tree } } },
                    { "parents", c.Parents.Select(p => new Dictionary<string, object> { { "sha", p } }).ToList() }
                };
                return 200;
            }
            if (m == "GET" && rest.StartsWith("trees/") && _trees.ContainsKey(rest.Substring(6)))
            {
                var list = new List<object>();
                foreach (var e in Walk(rest.Substring(6), ""))
                    list.Add(new Dictionary<string, object> { { "path", e.Key }, { "mode", e.Value.Mode }, { "type", e.Value.Type }, { "sha", e.Value.Sha } });
                body = new Dictionary<string, object> { { "sha", rest.Substring(6) }, { "tree", list }, { "truncated", false } };
                return 200;
            }
            if (m == "GET" && rest.StartsWith("blobs/") && _blobs.ContainsKey(rest.Substring(6)))
            {
                var bytes = _blobs[rest.Substring(6)];
                body = new Dictionary<string, object> { { "sha", rest.Substring(6) }, { "size", bytes.Length }, { "encoding", "base64" }, { "content", Convert.ToBase64String(bytes) } };
                return 200;
            }
            if (m == "POST" && rest == "blobs")
            {
                var content = (string)input["content"];
                var bytes = (input.ContainsKey("encoding") && (string)input["encoding"] == "base64") ? Convert.FromBase64String(content) : Encoding.UTF8.GetBytes(content);
                body = new Dictionary<string, object> { { "sha", PutBlob(bytes) } };
                return 201;
            }
            if (m == "POST" && rest == "trees")
            {
                var files = input.ContainsKey("base_tree") ? Flatten((string)input["base_tree"]) : new SortedDictionary<string, string>(StringComparer.Ordinal);
                foreach (Dictionary<string, object> e in (ArrayList)input["tree"])
                {
                    var p = (string)e["path"];
                    if (e.ContainsKey("content")) files[p] = PutBlob(Encoding.UTF8.GetBytes((string)e["content"]));
                    else if (e.ContainsKey("sha") && e["sha"] == null) files.Remove(p);
                    else if (_blobs.ContainsKey((string)e["sha"])) files[p] = (string)e["sha"];
                    else { body = Message("Invalid tree info"); return 422; }
                }
                body = new Dictionary<string, object> { { "sha", BuildTree(files, "") } };
                return 201;
            }
            if (m == "POST" && rest == "commits")
            {
                var parents = ((ArrayList)input["parents"]).Cast<string>().ToList();
                if (!_trees.ContainsKey((string)input["tree"]) || parents.Any(p => !_commits.ContainsKey(p))) { body = Message("Object does not exist"); return 422; }
                body = new Dictionary<string, object> { { "sha", PutCommit((string)input["tree"], parents, (string)input["message"]) } };
                return 201;
            }
            body = Message("Not Found");
            return 404;
        }

        bool IsMine(string owner)
        {
            return Same(owner, User) || _orgs.Any(o => Same(o, owner));
        }

        bool Refused(string owner, out object body)
        {
            body = null;
            if (RestrictedOrg == null || !Same(owner, RestrictedOrg)) return false;
            body = Message("Although you appear to have the correct authorization credentials, the `" + RestrictedOrg
                + "` organization has enabled OAuth App access restrictions, meaning that data access to third-parties is limited. "
                + "For more information on these restrictions, including how to enable this app, visit https://docs.github.com/articles/restricting-access-to-your-organization-s-data/");
            return true;
        }

        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        Dictionary<string, object> RepoJson(Repo r)
        {
            return new Dictionary<string, object>
            {
                { "name", r.Name }, { "full_name", r.FullName }, { "private", r.Private },
                { "html_url", "https://github.com/" + r.FullName }, { "default_branch", r.DefaultBranch }
            };
        }

        static Dictionary<string, object> RefJson(string branch, string sha)
        {
            return new Dictionary<string, object>
            {
                { "ref", "refs/heads/" + branch },
                { "object", new Dictionary<string, object> { { "sha", sha }, { "type", "commit" } } }
            };
        }

        bool IsAncestor(string ancestor, string sha)
        {
            var todo = new Stack<string>(new[] { sha });
            while (todo.Count > 0)
            {
                var c = todo.Pop();
                if (c == ancestor) return true;
                foreach (var p in _commits[c].Parents) todo.Push(p);
            }
            return false;
        }

        void LogChanges(Repo repo, string branch, string oldSha, string newSha)
        {
            var before = Flatten(_commits[oldSha].Tree);
            var after = Flatten(_commits[newSha].Tree);
            Log("  " + repo.FullName + " " + branch + " -> " + newSha.Substring(0, 7) + ": " + _commits[newSha].Message.Split('\n')[0]);
            foreach (var f in after)
            {
                string was;
                if (!before.TryGetValue(f.Key, out was)) Log("    added    " + f.Key);
                else if (was != f.Value) Log("    changed  " + f.Key);
            }
            foreach (var f in before.Keys)
                if (!after.ContainsKey(f)) Log("    removed  " + f);
        }

        // ---- git objects ------------------------------------------------------

        string CommitFiles(string parent, string message, string path, string text)
        {
            var files = parent == null ? new SortedDictionary<string, string>(StringComparer.Ordinal) : Flatten(_commits[parent].Tree);
            files[path] = PutBlob(Encoding.UTF8.GetBytes(text));
            return PutCommit(BuildTree(files, ""), parent == null ? new List<string>() : new List<string> { parent }, message);
        }

        static string Hash(string type, byte[] content)
        {
            var header = Encoding.ASCII.GetBytes(type + " " + content.Length + "\0");
            using (var sha1 = SHA1.Create())
            {
                sha1.TransformBlock(header, 0, header.Length, null, 0);
                sha1.TransformFinalBlock(content, 0, content.Length);
                return string.Concat(sha1.Hash.Select(b => b.ToString("x2")));
            }
        }

        string PutBlob(byte[] bytes)
        {
            var sha = Hash("blob", bytes);
            _blobs[sha] = bytes;
            return sha;
        }

        string PutCommit(string tree, List<string> parents, string message)
        {
            var sb = new StringBuilder("tree " + tree + "\n");
            foreach (var p in parents) sb.Append("parent " + p + "\n");
            var when = 1767225600 + _commits.Count;
            sb.Append("author " + User + " <" + User + "@users.noreply.github.com> " + when + " +0000\n");
            sb.Append("committer GitHub <noreply@github.com> " + when + " +0000\n\n" + message);
            var sha = Hash("commit", Encoding.UTF8.GetBytes(sb.ToString()));
            _commits[sha] = new Commit { Tree = tree, Parents = parents, Message = message };
            return sha;
        }

        /// <summary>A tree object for the files under prefix, sub-trees first; its entries sorted as git sorts them.</summary>
        string BuildTree(SortedDictionary<string, string> files, string prefix)
        {
            var entries = new SortedDictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var dir in files.Keys.Where(f => f.StartsWith(prefix) && f.IndexOf('/', prefix.Length) > 0)
                         .Select(f => f.Substring(prefix.Length, f.IndexOf('/', prefix.Length) - prefix.Length)).Distinct())
                entries[dir + "/"] = new Entry { Mode = "040000", Type = "tree", Sha = BuildTree(files, prefix + dir + "/") };
            foreach (var f in files.Where(f => f.Key.StartsWith(prefix) && f.Key.IndexOf('/', prefix.Length) < 0))
                entries[f.Key.Substring(prefix.Length)] = new Entry { Mode = "100644", Type = "blob", Sha = f.Value };

            var bytes = new MemoryStream();
            foreach (var e in entries)
            {
                var head = Encoding.UTF8.GetBytes((e.Value.Type == "tree" ? "40000" : e.Value.Mode) + " " + e.Key.TrimEnd('/') + "\0");
                bytes.Write(head, 0, head.Length);
                for (var i = 0; i < 40; i += 2) bytes.WriteByte(Convert.ToByte(e.Value.Sha.Substring(i, 2), 16));
            }
            var sha = Hash("tree", bytes.ToArray());
            _trees[sha] = entries;
            return sha;
        }

        /// <summary>Every entry under a tree, folders included, by full path (the recursive listing).</summary>
        IEnumerable<KeyValuePair<string, Entry>> Walk(string tree, string prefix)
        {
            foreach (var e in _trees[tree])
            {
                var path = prefix + e.Key.TrimEnd('/');
                yield return new KeyValuePair<string, Entry>(path, e.Value);
                if (e.Value.Type == "tree")
                    foreach (var sub in Walk(e.Value.Sha, path + "/")) yield return sub;
            }
        }

        SortedDictionary<string, string> Flatten(string tree)
        {
            var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in Walk(tree, "")) if (e.Value.Type == "blob") files[e.Key] = e.Value.Sha;
            return files;
        }
    }
}
