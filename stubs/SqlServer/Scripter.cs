// Stand-in for SMO's Scripter and ScriptingOptions: writes each object's T-SQL from its entry in the
// JSON catalog (Catalog.cs). Options that change the output here: Permissions, ExtendedProperties,
// IncludeDatabaseRoleMemberships. An encrypted or hidden module fails to script, as on SQL Server.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace Microsoft.SqlServer.Management.Smo
{
    public sealed class ScriptingOptions
    {
        public bool ScriptSchema { get; set; }
        public bool ScriptData { get; set; }
        public bool SchemaQualify { get; set; }
        public bool IncludeHeaders { get; set; }
        public bool IncludeIfNotExists { get; set; }
        public bool IncludeDatabaseContext { get; set; }
        public bool WithDependencies { get; set; }
        public bool AllowSystemObjects { get; set; }
        public bool EnforceScriptingOptions { get; set; }
        public bool DriAll { get; set; }
        public bool DriIncludeSystemNames { get; set; }
        public bool Indexes { get; set; }
        public bool ClusteredIndexes { get; set; }
        public bool NonClusteredIndexes { get; set; }
        public bool XmlIndexes { get; set; }
        public bool FullTextIndexes { get; set; }
        public bool Triggers { get; set; }
        public bool ScriptDataCompression { get; set; }
        public bool ChangeTracking { get; set; }
        public bool Statistics { get; set; }
        public bool ExtendedProperties { get; set; }
        public bool Permissions { get; set; }
        public bool IncludeDatabaseRoleMemberships { get; set; }
        public bool LoginSid { get; set; }
        public bool AgentJobId { get; set; }
    }

    public sealed class Scripter
    {
        static readonly Random Passwords = new Random();

        /// <summary>
        /// The server argument is ignored.
        /// </summary>
        public Scripter(Server svr) { Options = new ScriptingOptions(); }

        public ScriptingOptions Options { get; set; }
        /// <summary>
        /// Stored but never read; scripting does the same either way.
        /// </summary>
        public bool PrefetchObjects { get; set; }

        public StringCollection Script(SqlSmoObject[] objects)
        {
            var batches = new StringCollection();
            foreach (var o in objects)
            {
                try { Write(o, batches); }
                catch (Exception ex)
                {
                    throw new FailedOperationException("Script failed for " + o.GetType().Name + " '" + Display(o) + "'.", ex);
                }
            }
            return batches;
        }

        void Write(SqlSmoObject o, StringCollection b)
        {
            var name = Q(o.Str("name"));
            var full = o is ScriptSchemaObjectBase ? Q(((ScriptSchemaObjectBase)o).Schema) + "." + name : name;
            switch (o.GetType().Name)
            {
                case "Schema": b.Add("CREATE SCHEMA " + name + " AUTHORIZATION " + Q(o.Str("owner", "dbo"))); break;
                case "Table": b.Add(Table(o, full)); break;
                case "View":
                case "StoredProcedure":
                case "UserDefinedFunction":
                case "DatabaseDdlTrigger":
                case "ServerDdlTrigger":
                    if (o.Flag("encrypted"))
                        throw new Exception("Property TextHeader is not available for " + o.GetType().Name + " '" + full + "'. The text is encrypted.");
                    if (o.Str("definition") == null)
                        throw new Exception("Property TextBody is not available for " + o.GetType().Name + " '" + full
                            + "'. This property may not be retrievable due to insufficient access rights.");
                    b.Add(o.Str("definition"));
                    break;
                case "UserDefinedTableType": b.Add("CREATE TYPE " + full + " AS TABLE(" + Columns(o) + ")"); break;
                case "UserDefinedDataType":
                    b.Add("CREATE TYPE " + full + " FROM " + o.Str("type") + (o.Flag("nullable") ? " NULL" : " NOT NULL")); break;
                case "UserDefinedType":
                    b.Add("CREATE TYPE " + full + " EXTERNAL NAME " + Q(o.Str("assembly")) + "." + Q(o.Str("class"))); break;
                case "XmlSchemaCollection":
                    b.Add("CREATE XML SCHEMA COLLECTION " + full + " AS N'" + E(o.Str("schemaText")) + "'"); break;
                case "Synonym": b.Add("CREATE SYNONYM " + full + " FOR " + o.Str("base")); break;
                case "Sequence":
                    b.Add("CREATE SEQUENCE " + full + " AS " + o.Str("type", "bigint") + " START WITH " + o.Str("start", "1")
                        + " INCREMENT BY " + o.Str("increment", "1")); break;
                case "PartitionFunction":
                    b.Add("CREATE PARTITION FUNCTION " + name + "(" + o.Str("type") + ") AS RANGE " + o.Str("range", "LEFT")
                        + " FOR VALUES (" + string.Join(", ", Catalog.Strings(o.Data, "values")) + ")"); break;
                case "PartitionScheme":
                    // Every partition goes to PRIMARY whatever the catalog holds, unlike SMO,
                    // which scripts the scheme's own filegroups.
                    b.Add("CREATE PARTITION SCHEME " + name + " AS PARTITION " + Q(o.Str("function")) + " ALL TO ([PRIMARY])"); break;
                case "FullTextCatalog": b.Add("CREATE FULLTEXT CATALOG " + name); break;
                case "SqlAssembly":
                    b.Add("CREATE ASSEMBLY " + name + " FROM " + o.Str("binary", "0x") + " WITH PERMISSION_SET = " + o.Str("permissionSet", "SAFE")); break;
                case "DatabaseRole":
                    b.Add("CREATE ROLE " + name);
                    if (Options.IncludeDatabaseRoleMemberships)
                        foreach (var m in Catalog.Strings(o.Data, "members")) b.Add("ALTER ROLE " + name + " ADD MEMBER " + Q(m));
                    break;
                case "User":
                    b.Add("CREATE USER " + name + (o.Str("login") == null ? " WITHOUT LOGIN" : " FOR LOGIN " + Q(o.Str("login")))
                        + " WITH DEFAULT_SCHEMA=" + Q(o.Str("defaultSchema", "dbo"))); break;
                case "Login":
                    b.Add(Login(o, name));
                    if (o.Str("type", "SqlLogin") == "SqlLogin") b.Add("ALTER LOGIN " + name + " DISABLE");
                    break;
                case "ServerRole": b.Add("CREATE SERVER ROLE " + name); break;
                case "LinkedServer":
                    b.Add("EXEC master.dbo.sp_addlinkedserver @server = N'" + E(o.Str("name")) + "', @srvproduct=N'" + E(o.Str("product", ""))
                        + "', @provider=N'" + E(o.Str("provider", "MSOLEDBSQL")) + "', @datasrc=N'" + E(o.Str("dataSource", "")) + "'");
                    // Remote passwords are never scripted; SQL Server does not give them back.
                    foreach (var l in Catalog.List(o.Data, "logins"))
                        b.Add("EXEC master.dbo.sp_addlinkedsrvlogin @rmtsrvname=N'" + E(o.Str("name")) + "',@useself=N'False',@locallogin=NULL,@rmtuser=N'"
                            + E(Catalog.Str(l, "remoteUser")) + "',@rmtpassword='########'");
                    break;
                case "Credential":
                    b.Add("CREATE CREDENTIAL " + name + " WITH IDENTITY = N'" + E(o.Str("identity")) + "'"); break;
                case "Job": Job((Job)o, b); break;
                case "Operator":
                    b.Add("EXEC msdb.dbo.sp_add_operator @name=N'" + E(o.Str("name")) + "', @enabled=1, @email_address=N'" + E(o.Str("email", "")) + "'"); break;
                case "Alert":
                    b.Add("EXEC msdb.dbo.sp_add_alert @name=N'" + E(o.Str("name")) + "', @message_id=" + o.Str("messageId", "0")
                        + ", @severity=" + o.Str("severity", "0") + ", @enabled=1");
                    if (o.Str("operator") != null)
                        b.Add("EXEC msdb.dbo.sp_add_notification @alert_name=N'" + E(o.Str("name")) + "', @operator_name=N'" + E(o.Str("operator")) + "', @notification_method = 1");
                    break;
                case "ProxyAccount":
                    b.Add("EXEC msdb.dbo.sp_add_proxy @proxy_name=N'" + E(o.Str("name")) + "', @credential_name=N'" + E(o.Str("credential")) + "', @enabled=1");
                    foreach (var s in Catalog.Strings(o.Data, "subsystems"))
                        b.Add("EXEC msdb.dbo.sp_grant_proxy_to_subsystem @proxy_name=N'" + E(o.Str("name")) + "', @subsystem_name=N'" + E(s) + "'");
                    break;
                // Any object type not listed above fails here, where SMO would script it.
                default: throw new NotSupportedException("The stand-in cannot script a " + o.GetType().Name + ".");
            }

            if (Options.ExtendedProperties)
            {
                var props = Catalog.Obj(o.Data, "extendedProperties");
                if (props != null)
                    foreach (var p in props)
                        b.Add("EXEC sys.sp_addextendedproperty @name=N'" + E(p.Key) + "', @value=N'" + E(Convert.ToString(p.Value)) + "' " + Level(o));
            }
            if (Options.Permissions)
                foreach (var p in Catalog.List(o.Data, "permissions"))
                    b.Add(Catalog.Str(p, "action", "GRANT") + " " + Catalog.Str(p, "permission") + " ON "
                        + (o is Schema ? "SCHEMA::" + name : full) + " TO " + Q(Catalog.Str(p, "grantee")));
        }

        /// <summary>
        /// Only columns and an unnamed clustered primary key are written; SMO would also script
        /// constraints, indexes and triggers as the options ask.
        /// </summary>
        static string Table(SqlSmoObject o, string full)
        {
            var sb = new StringBuilder("CREATE TABLE " + full + "(\r\n" + Columns(o));
            var key = Catalog.Strings(o.Data, "primaryKey");
            if (key.Count > 0)
            {
                sb.Append(",\r\n\tPRIMARY KEY CLUSTERED (");
                for (var i = 0; i < key.Count; i++) sb.Append(i == 0 ? "" : ", ").Append(Q(key[i]) + " ASC");
                sb.Append(")");
            }
            return sb.Append("\r\n) ON [PRIMARY]").ToString();
        }

        static string Columns(SqlSmoObject o)
        {
            var sb = new StringBuilder();
            foreach (var c in Catalog.List(o.Data, "columns"))
                sb.Append(sb.Length == 0 ? "" : ",\r\n").Append("\t" + Q(Catalog.Str(c, "name")) + " " + Catalog.Str(c, "type")
                    + (Catalog.Bool(c, "nullable", true) ? " NULL" : " NOT NULL"));
            return sb.ToString();
        }

        /// <summary>A SQL login comes out disabled with a new random password each time, as SMO scripts it.</summary>
        static string Login(SqlSmoObject o, string name)
        {
            if (o.Str("type", "SqlLogin") != "SqlLogin")
                return "CREATE LOGIN " + name + " FROM WINDOWS WITH DEFAULT_DATABASE=" + Q(o.Str("defaultDatabase", "master"));
            var password = new StringBuilder();
            lock (Passwords)
                for (var i = 0; i < 16; i++) password.Append((char)Passwords.Next('A', 'Z' + 1));
            return "/* For security reasons the login is created disabled and with a random password. */\r\n"
                + "CREATE LOGIN " + name + " WITH PASSWORD=N'" + password + "', DEFAULT_DATABASE=" + Q(o.Str("defaultDatabase", "master"))
                + ", CHECK_EXPIRATION=OFF, CHECK_POLICY=ON";
        }

        static void Job(Job j, StringCollection b)
        {
            var name = E(j.Name);
            b.Add("EXEC msdb.dbo.sp_add_job @job_name=N'" + name + "', @enabled=" + (j.IsEnabled ? 1 : 0)
                + ", @category_name=N'" + E(j.Category) + "', @owner_login_name=N'" + E(j.Str("owner", "sa")) + "'");
            var id = 1;
            // Step ids are numbered from 1 in catalog order, not taken from the catalog.
            foreach (var s in Catalog.List(j.Data, "steps"))
                b.Add("EXEC msdb.dbo.sp_add_jobstep @job_name=N'" + name + "', @step_name=N'" + E(Catalog.Str(s, "name")) + "', @step_id=" + id++
                    + ", @subsystem=N'" + E(Catalog.Str(s, "subsystem", "TSQL")) + "', @database_name=N'" + E(Catalog.Str(s, "database", "master"))
                    + "', @command=N'" + E(Catalog.Str(s, "command", "")) + "'");
            b.Add("EXEC msdb.dbo.sp_add_jobserver @job_name=N'" + name + "', @server_name = N'(local)'");
        }

        static string Level(SqlSmoObject o)
        {
            string kind;
            switch (o.GetType().Name)
            {
                case "Schema": return ", @level0type=N'SCHEMA',@level0name=N'" + E(o.Str("name")) + "'";
                case "Table": kind = "TABLE"; break;
                case "View": kind = "VIEW"; break;
                case "StoredProcedure": kind = "PROCEDURE"; break;
                case "UserDefinedFunction": kind = "FUNCTION"; break;
                default: return "";
            }
            return ", @level0type=N'SCHEMA',@level0name=N'" + E(((ScriptSchemaObjectBase)o).Schema) + "', @level1type=N'" + kind
                + "',@level1name=N'" + E(o.Str("name")) + "'";
        }

        static string Display(SqlSmoObject o)
        {
            return o is ScriptSchemaObjectBase ? ((ScriptSchemaObjectBase)o).Schema + "." + o.Str("name") : o.Str("name");
        }

        static string Q(string name) { return "[" + (name ?? "").Replace("]", "]]") + "]"; }
        static string E(string text) { return (text ?? "").Replace("'", "''"); }
    }
}
