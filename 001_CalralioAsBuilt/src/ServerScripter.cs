using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// Turns a server's own objects into one .sql file each: logins, server roles, linked servers,
    /// credentials, server triggers, Agent operators, alerts and proxies, and sp_configure.
    /// Secrets are never written; SQL login password hashes only when asked for.
    /// </summary>
    public static class ServerScripter
    {
        // SMO gives a SQL login a new random password each time it scripts one; it is no secret, and
        // a fixed text keeps an unchanged login unchanged in the repository.
        static readonly Regex RandomPassword = new Regex(@"PASSWORD\s*=\s*N'(?:[^']|'')*'", RegexOptions.IgnoreCase);

        /// <summary>
        /// Folder heads a server-objects repository owns; none is shared with DatabaseScripter's.
        /// </summary>
        public static readonly string[] OwnedFolders = new[]
        {
            "Logins", "ServerRoles", "LinkedServers", "Credentials", "ServerTriggers", "Agent", "Configuration"
        };

        /// <summary>
        /// One file per object that scripts to non-blank text; an object that fails lands in
        /// Skipped with the reason. Cancellation is checked between objects.
        /// </summary>
        public static ScriptResult Script(Server server, ServerScriptSettings settings, IProgress<string> progress, CancellationToken ct)
        {
            if (server == null) throw new ArgumentNullException("server");
            if (settings == null) settings = new ServerScriptSettings();

            var result = new ScriptResult();
            result.OwnedFolders = OwnedFolders;
            var paths = new PathAllocator();
            var scripter = new Scripter(server);
            scripter.Options = new ScriptingOptions
            {
                ScriptSchema = true,
                IncludeHeaders = false,
                IncludeIfNotExists = false,
                LoginSid = false,
                AgentJobId = false
            };

            Report(progress, "Reading server objects from " + server.Name + "...");
            Dictionary<string, string> hashes = settings.IncludePasswordHashes ? PasswordHashes(server, result) : null;

            foreach (Login l in Sorted(server.Logins))
            {
                // Certificate-mapped (##...##) and service logins come with SQL Server itself.
                if (l.Name.StartsWith("##") || l.Name.StartsWith("NT SERVICE\\", StringComparison.OrdinalIgnoreCase)
                    || l.Name.StartsWith("NT AUTHORITY\\", StringComparison.OrdinalIgnoreCase)) continue;
                string hash = null;
                if (hashes != null && l.LoginType == LoginType.SqlLogin) hashes.TryGetValue(l.Name, out hash);
                Add(result, paths, scripter, "Logins", l.Name, l, progress, ct,
                    hash == null ? null : new List<string> { "ALTER LOGIN " + Quote(l.Name) + " WITH PASSWORD = " + hash + " HASHED" });
            }

            foreach (ServerRole r in Sorted(server.Roles))
            {
                var members = new List<string>();
                foreach (string m in r.EnumMemberNames()) members.Add(m);
                members.Sort(StringComparer.Ordinal);
                var extra = members.ConvertAll(m => "ALTER SERVER ROLE " + Quote(r.Name) + " ADD MEMBER " + Quote(m));
                // A fixed role exists on every server; only who is in it is worth keeping.
                if (r.IsFixedRole)
                {
                    if (members.Count > 0)
                        AddText(result, paths, "ServerRoles", r.Name, ScriptText.JoinBatches(extra));
                    continue;
                }
                Add(result, paths, scripter, "ServerRoles", r.Name, r, progress, ct, extra);
            }

            AddAll(result, paths, scripter, "LinkedServers", server.LinkedServers, progress, ct);
            AddAll(result, paths, scripter, "Credentials", server.Credentials, progress, ct);
            AddAll(result, paths, scripter, "ServerTriggers", server.Triggers, progress, ct);

            ct.ThrowIfCancellationRequested();
            JobServer agent = null;
            try { agent = server.JobServer; if (agent != null) agent.Operators.Refresh(); }
            catch (Exception ex)
            {
                agent = null;
                result.Skipped.Add("Agent (" + Innermost(ex) + ")");
            }
            if (agent != null)
            {
                AddAll(result, paths, scripter, "Agent/Operators", agent.Operators, progress, ct);
                AddAll(result, paths, scripter, "Agent/Alerts", agent.Alerts, progress, ct);
                AddAll(result, paths, scripter, "Agent/Proxies", agent.ProxyAccounts, progress, ct);
            }

            ct.ThrowIfCancellationRequested();
            try
            {
                var config = new List<ConfigProperty>();
                foreach (ConfigProperty p in server.Configuration.Properties) config.Add(p);
                config.Sort((a, b) => string.CompareOrdinal(a.DisplayName, b.DisplayName));
                var sb = new StringBuilder("EXEC sp_configure N'show advanced options', 1;\r\nRECONFIGURE;\r\nGO\r\n");
                foreach (ConfigProperty p in config)
                    sb.Append("EXEC sp_configure N'" + p.DisplayName.Replace("'", "''") + "', " + p.ConfigValue + ";\r\n");
                sb.Append("RECONFIGURE;\r\nGO\r\n");
                AddText(result, paths, "Configuration", "sp_configure", sb.ToString());
            }
            catch (Exception ex)
            {
                result.Skipped.Add("Configuration: sp_configure (" + Innermost(ex) + ")");
            }

            Report(progress, "Scripted " + result.Files.Count.ToString("N0") + " server objects.");
            return result;
        }

        /// <summary>
        /// SQL logins' hashes from sys.sql_logins, as 0x hex. Without them (no permission) each
        /// login is still scripted, and the result says why the hashes are missing.
        /// </summary>
        static Dictionary<string, string> PasswordHashes(Server server, ScriptResult result)
        {
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                DataTable t = server.ConnectionContext.ExecuteWithResults("SELECT name, password_hash FROM sys.sql_logins").Tables[0];
                foreach (DataRow r in t.Rows)
                {
                    var bytes = r["password_hash"] as byte[];
                    if (bytes == null) continue;
                    var sb = new StringBuilder("0x");
                    foreach (var b in bytes) sb.Append(b.ToString("X2"));
                    hashes[Convert.ToString(r["name"])] = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                result.Skipped.Add("Logins: password hashes (" + Innermost(ex) + ")");
            }
            return hashes;
        }

        static List<NamedSmoObject> Sorted(System.Collections.IEnumerable items)
        {
            var list = new List<NamedSmoObject>();
            foreach (NamedSmoObject i in items) list.Add(i);
            list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return list;
        }

        static void AddAll(ScriptResult result, PathAllocator paths, Scripter scripter, string folder,
            System.Collections.IEnumerable items, IProgress<string> progress, CancellationToken ct)
        {
            foreach (NamedSmoObject o in Sorted(items))
                Add(result, paths, scripter, folder, o.Name, o, progress, ct, null);
        }

        static void Add(ScriptResult result, PathAllocator paths, Scripter scripter, string folder, string name,
            SqlSmoObject obj, IProgress<string> progress, CancellationToken ct, List<string> extra)
        {
            ct.ThrowIfCancellationRequested();
            string text;
            try
            {
                var batches = new List<string>();
                StringCollection script = scripter.Script(new SqlSmoObject[] { obj });
                foreach (string b in script) batches.Add(obj is Login ? RandomPassword.Replace(b, "PASSWORD=N'(random, not scripted)'") : b);
                if (extra != null) batches.AddRange(extra);
                text = ScriptText.JoinBatches(batches);
            }
            catch (Exception ex)
            {
                result.Skipped.Add(folder + ": " + name + " (" + Innermost(ex) + ")");
                return;
            }
            if (text.Trim().Length == 0)
            {
                result.Skipped.Add(folder + ": " + name + " (SMO returned no script)");
                return;
            }
            Report(progress, "Scripted " + folder + ": " + name);
            AddText(result, paths, folder, name, text);
        }

        static void AddText(ScriptResult result, PathAllocator paths, string folder, string name, string text)
        {
            result.Files.Add(new ScriptedFile { Path = paths.Allocate(folder, name), Content = text });
        }

        static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        static string Innermost(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        static void Report(IProgress<string> p, string text)
        {
            if (p != null) p.Report(text);
        }
    }
}
