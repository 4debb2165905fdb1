using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// A short string that changes when the schema does: names and modification dates of what a
    /// change alters, the scripting settings, and the managed jobs. The same schema gives the same
    /// string; "?" means it could not tell.
    /// </summary>
    internal static class ChangeFingerprint
    {
        public static string Compute(Database db, Server server, ScriptSettings settings, List<string> jobs)
        {
            var sb = new StringBuilder("db|" + settings.IncludePermissions + settings.IncludeSecurity
                + settings.IncludeAssemblies + settings.IncludeExtendedProperties + "\n");
            foreach (Table t in db.Tables) sb.Append("T|" + t.Schema + "." + t.Name + "|" + Stamp(t.DateLastModified));
            foreach (View v in db.Views) sb.Append("V|" + v.Schema + "." + v.Name + "|" + Stamp(v.DateLastModified));
            foreach (StoredProcedure p in db.StoredProcedures) sb.Append("P|" + p.Schema + "." + p.Name + "|" + Stamp(p.DateLastModified));
            foreach (UserDefinedFunction f in db.UserDefinedFunctions) sb.Append("F|" + f.Schema + "." + f.Name + "|" + Stamp(f.DateLastModified));
            foreach (DatabaseDdlTrigger tr in db.Triggers) sb.Append("R|" + tr.Name + "|" + Stamp(tr.DateLastModified));
            Names(sb, "S", db.Schemas);
            Names(sb, "TT", db.UserDefinedTableTypes);
            Names(sb, "DT", db.UserDefinedDataTypes);
            Names(sb, "CT", db.UserDefinedTypes);
            Names(sb, "X", db.XmlSchemaCollections);
            Names(sb, "SY", db.Synonyms);
            Names(sb, "SQ", db.Sequences);
            if (settings.IncludeAssemblies) Names(sb, "A", db.Assemblies);
            if (settings.IncludeSecurity)
            {
                Names(sb, "RO", db.Roles);
                Names(sb, "U", db.Users);
            }
            if (jobs != null)
            {
                sb.Append("jobs\n");
                foreach (string name in jobs)
                {
                    Job job = server.JobServer.Jobs[name];
                    if (job == null) return "?";
                    sb.Append("J|" + job.Name + "|" + Stamp(job.DateLastModified));
                }
            }
            return Hash(sb);
        }

        public static string ComputeServer(Server server, ServerScriptSettings settings)
        {
            var sb = new StringBuilder("server|" + settings.IncludePasswordHashes + "\n");
            foreach (Login l in server.Logins) sb.Append("L|" + l.Name + "|" + l.LoginType + "|" + Stamp(l.DateLastModified));
            foreach (ServerRole r in server.Roles)
            {
                sb.Append("R|" + r.Name);
                foreach (string m in r.EnumMemberNames()) sb.Append("|" + m);
                sb.Append("\n");
            }
            foreach (LinkedServer s in server.LinkedServers) sb.Append("LS|" + s.Name + "|" + Stamp(s.DateLastModified));
            foreach (Credential c in server.Credentials) sb.Append("C|" + c.Name + "|" + Stamp(c.DateLastModified));
            foreach (ServerDdlTrigger t in server.Triggers) sb.Append("TR|" + t.Name + "|" + Stamp(t.DateLastModified));
            try
            {
                Names(sb, "O", server.JobServer.Operators);
                Names(sb, "AL", server.JobServer.Alerts);
                Names(sb, "PX", server.JobServer.ProxyAccounts);
            }
            catch
            {
                // No Agent here: ServerScripter skips it the same way each time.
                sb.Append("no agent\n");
            }
            foreach (ConfigProperty p in server.Configuration.Properties) sb.Append("CF|" + p.DisplayName + "=" + p.ConfigValue + "\n");
            return Hash(sb);
        }

        static void Names(StringBuilder sb, string kind, System.Collections.IEnumerable items)
        {
            foreach (NamedSmoObject o in items) sb.Append(kind + "|" + o.Name + "\n");
        }

        static string Stamp(DateTime d)
        {
            return d.ToString("o") + "\n";
        }

        static string Hash(StringBuilder sb)
        {
            using (var sha = SHA256.Create())
            {
                var hex = new StringBuilder();
                foreach (var b in sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
