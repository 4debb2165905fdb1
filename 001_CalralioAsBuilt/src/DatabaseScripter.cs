using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// Turns a database into one .sql file per object, grouped into a folder tree
    /// (Tables, Views, StoredProcedures, Functions, Types, Synonyms, ...).
    /// </summary>
    public static class DatabaseScripter
    {
        /// <summary>
        /// Folder heads a database repository owns.
        /// </summary>
        public static readonly string[] OwnedFolders = new[]
        {
            "Schemas", "Tables", "Views", "StoredProcedures", "Functions", "Types", "Synonyms",
            "Sequences", "DatabaseTriggers", "Storage", "Assemblies", "Security", "AgentJobs"
        };

        /// <summary>
        /// One work unit per scriptable object; Folder plus Stem decide its output path and its
        /// place in the sort.
        /// </summary>
        private sealed class Item
        {
            public string Folder;
            public string Schema;
            public string Name;
            public SqlSmoObject Obj;
            /// <summary>
            /// Set when this object cannot be scripted at all, decided before scripting is tried.
            /// </summary>
            public string SkipReason;

            /// <summary>
            /// Schema-less objects such as schemas, roles, users and database triggers use the bare
            /// name, so "Orders" in schema "dbo" gives "dbo.Orders" but a role "Auditors" stays
            /// "Auditors".
            /// </summary>
            public string Stem
            {
                get { return string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name; }
            }

            public string Display
            {
                get { return Folder + ": " + Stem; }
            }
        }

        /// <summary>
        /// Produces one file per object that scripts to non-blank text; every other object lands in
        /// Skipped with a reason, so an export never fails on a single object. Cancellation is
        /// checked between objects and throws OperationCanceledException.
        /// </summary>
        public static ScriptResult Script(Database db, ScriptSettings settings, IProgress<string> progress, CancellationToken ct)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (settings == null) settings = new ScriptSettings();

            Server server = db.Parent;
            ScriptingOptions opts = BuildOptions(settings);

            Report(progress, "Reading object list from " + db.Name + "...");
            // Must run before Collect, because Collect reads IsSystemObject and IsFixedRole on
            // every object and those are only cheap once the init fields are set.
            WarmUp(server, db, opts);

            List<Item> items = Collect(db, settings, ct);
            // Runs after Collect and before scripting so encrypted or hidden modules are skipped
            // without paying for a failed Script call each.
            ApplyModuleAccess(db, items, progress);
            // Ordinal ordering by folder, schema, name makes the file order, and therefore path
            // allocation for colliding names, the same on every run and machine.
            items.Sort(delegate(Item a, Item b)
            {
                int by = string.CompareOrdinal(a.Folder, b.Folder);
                if (by != 0) return by;
                by = string.CompareOrdinal(a.Schema ?? "", b.Schema ?? "");
                return by != 0 ? by : string.CompareOrdinal(a.Name, b.Name);
            });

            ScriptResult result = new ScriptResult();
            PathAllocator paths = new PathAllocator();

            Scripter scripter = new Scripter(server);
            scripter.Options = opts;
            // The collections were already prefetched in WarmUp, so scripting one object at a time
            // should not fetch again.
            scripter.PrefetchObjects = false;

            for (int i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                Item it = items[i];

                // Reports every 25th object and always the last one, so the final count reaches
                // the total without flooding the progress sink.
                if ((i % 25) == 0 || i == items.Count - 1)
                    Report(progress, "Scripting " + (i + 1).ToString("N0") + " of " + items.Count.ToString("N0") + ": " + it.Stem);

                if (it.SkipReason != null)
                {
                    result.Skipped.Add(it.Display + " (" + it.SkipReason + ")");
                    continue;
                }

                string text;
                try
                {
                    List<string> list = new List<string>();
                    foreach (string b in scripter.Script(new SqlSmoObject[] { it.Obj })) list.Add(b);
                    text = ScriptText.JoinBatches(list);
                }
                catch (Exception ex)
                {
                    // One object that SMO cannot script must not sink the whole export.
                    result.Skipped.Add(it.Display + " (" + Innermost(ex) + ")");
                    continue;
                }

                // A whitespace-only script is treated as a failure rather than written as an empty
                // file.
                if (text.Trim().Length == 0)
                {
                    result.Skipped.Add(it.Display + " (SMO returned no script)");
                    continue;
                }

                // Paths are allocated only for objects that actually produced text, so skipped
                // objects never reserve a name.
                result.Files.Add(new ScriptedFile
                {
                    Path = paths.Allocate(it.Folder, it.Stem),
                    Content = text
                });
            }

            return result;
        }

        private static ScriptingOptions BuildOptions(ScriptSettings s)
        {
            ScriptingOptions o = new ScriptingOptions();
            o.ScriptSchema = true;
            o.ScriptData = false;
            o.SchemaQualify = true;
            o.IncludeHeaders = false;
            // IncludeIfNotExists off keeps each file a plain CREATE.
            o.IncludeIfNotExists = false;    // plain CREATE
            o.IncludeDatabaseContext = false;
            o.WithDependencies = false;
            o.AllowSystemObjects = false;
            // Makes SMO honour these options even where a target version would otherwise alter the
            // output.
            o.EnforceScriptingOptions = true;

            o.DriAll = true;
            // Without system-generated constraint names, two databases with the same schema script
            // identically.
            o.DriIncludeSystemNames = false;
            o.Indexes = true;
            o.ClusteredIndexes = true;
            o.NonClusteredIndexes = true;
            o.XmlIndexes = true;
            o.FullTextIndexes = true;
            o.Triggers = true;
            o.ScriptDataCompression = true;
            o.ChangeTracking = true;
            o.Statistics = false;           // statistics are data

            o.ExtendedProperties = s.IncludeExtendedProperties;
            o.Permissions = s.IncludePermissions;
            o.IncludeDatabaseRoleMemberships = s.IncludeSecurity;
            // SIDs and job ids differ per server, so leaving them out keeps scripts comparable
            // across environments.
            o.LoginSid = false;
            o.AgentJobId = false;

            return o;
        }

        /// <summary>
        /// Asking SMO for a property on an unfetched object costs a round trip per object per property;
        /// default init fields and prefetching avoid that.
        /// </summary>
        private static void WarmUp(Server server, Database db, ScriptingOptions o)
        {
            TryInit(server, typeof(Schema), "IsSystemObject");
            TryInit(server, typeof(Table), "IsSystemObject");
            TryInit(server, typeof(View), "IsSystemObject");
            TryInit(server, typeof(StoredProcedure), "IsSystemObject");
            TryInit(server, typeof(UserDefinedFunction), "IsSystemObject");
            TryInit(server, typeof(DatabaseDdlTrigger), "IsSystemObject");
            TryInit(server, typeof(SqlAssembly), "IsSystemObject");
            TryInit(server, typeof(User), "IsSystemObject");
            TryInit(server, typeof(DatabaseRole), "IsFixedRole");

            TryPrefetch(db, typeof(Table), o);
            TryPrefetch(db, typeof(View), o);
            TryPrefetch(db, typeof(StoredProcedure), o);
            TryPrefetch(db, typeof(UserDefinedFunction), o);
        }

        /// <summary>
        /// Failures are swallowed because warming up is only an optimisation; the export still
        /// works, just slower.
        /// </summary>
        private static void TryInit(Server server, Type t, params string[] fields)
        {
            try { server.SetDefaultInitFields(t, fields); } catch { }
        }

        private static void TryPrefetch(Database db, Type t, ScriptingOptions o)
        {
            try { db.PrefetchObjects(t, o); } catch { }
        }

        private static List<Item> Collect(Database db, ScriptSettings s, CancellationToken ct)
        {
            List<Item> items = new List<Item>();

            // Skip decisions come later, from ApplyModuleAccess.
            Action<string, string, string, SqlSmoObject> add = delegate(string folder, string schema, string name, SqlSmoObject obj)
            {
                items.Add(new Item { Folder = folder, Schema = schema, Name = name, Obj = obj });
            };

            foreach (Schema sc in db.Schemas)
                if (!sc.IsSystemObject) add("Schemas", null, sc.Name, sc);

            ct.ThrowIfCancellationRequested();
            foreach (Table t in db.Tables)
                if (!t.IsSystemObject) add("Tables", t.Schema, t.Name, t);

            ct.ThrowIfCancellationRequested();
            foreach (View v in db.Views)
                if (!v.IsSystemObject) add("Views", v.Schema, v.Name, v);

            ct.ThrowIfCancellationRequested();
            foreach (StoredProcedure sp in db.StoredProcedures)
                if (!sp.IsSystemObject) add("StoredProcedures", sp.Schema, sp.Name, sp);

            ct.ThrowIfCancellationRequested();
            foreach (UserDefinedFunction f in db.UserDefinedFunctions)
                if (!f.IsSystemObject) add("Functions", f.Schema, f.Name, f);

            ct.ThrowIfCancellationRequested();
            // Types, synonyms, sequences and storage objects are not filtered on IsSystemObject,
            // since their init fields were not warmed up.
            foreach (UserDefinedTableType tt in db.UserDefinedTableTypes)
                add("Types/TableTypes", tt.Schema, tt.Name, tt);

            foreach (UserDefinedDataType u in db.UserDefinedDataTypes)
                add("Types/DataTypes", u.Schema, u.Name, u);

            foreach (UserDefinedType t in db.UserDefinedTypes)
                add("Types/ClrTypes", t.Schema, t.Name, t);

            foreach (XmlSchemaCollection x in db.XmlSchemaCollections)
                add("Types/XmlSchemaCollections", x.Schema, x.Name, x);

            ct.ThrowIfCancellationRequested();
            foreach (Synonym sy in db.Synonyms)
                add("Synonyms", sy.Schema, sy.Name, sy);

            foreach (Sequence sq in db.Sequences)
                add("Sequences", sq.Schema, sq.Name, sq);

            foreach (DatabaseDdlTrigger tr in db.Triggers)
                if (!tr.IsSystemObject) add("DatabaseTriggers", null, tr.Name, tr);

            foreach (PartitionFunction pf in db.PartitionFunctions)
                add("Storage/PartitionFunctions", null, pf.Name, pf);

            foreach (PartitionScheme ps in db.PartitionSchemes)
                add("Storage/PartitionSchemes", null, ps.Name, ps);

            foreach (FullTextCatalog fc in db.FullTextCatalogs)
                add("Storage/FullTextCatalogs", null, fc.Name, fc);

            if (s.IncludeAssemblies)
                foreach (SqlAssembly a in db.Assemblies)
                    if (!a.IsSystemObject) add("Assemblies", null, a.Name, a);

            if (s.IncludeSecurity)
            {
                // Fixed roles and public exist in every database, so only user-defined roles are
                // exported.
                foreach (DatabaseRole r in db.Roles)
                    if (!r.IsFixedRole && !string.Equals(r.Name, "public", StringComparison.OrdinalIgnoreCase))
                        add("Security/Roles", null, r.Name, r);

                foreach (User u in db.Users)
                    if (!u.IsSystemObject)
                        add("Security/Users", null, u.Name, u);
            }

            return items;
        }

        /// <summary>
        /// Marks every module whose definition cannot be scripted, in one round trip.
        ///
        /// A module is encrypted when <c>OBJECTPROPERTY(id, 'IsEncrypted')</c> is 1, and its definition is
        /// hidden from the current login when <c>sys.sql_modules.definition</c> is NULL. Either way it is
        /// skipped before scripting starts.
        /// </summary>
        private static void ApplyModuleAccess(Database db, List<Item> items, IProgress<string> progress)
        {
            System.Data.DataTable t;
            try
            {
                // The second branch covers database-level DDL triggers (parent_class 0), which
                // have no schema, hence the empty schema so the key matches items whose Schema is
                // null.
                t = db.ExecuteWithResults(
                    "SELECT ISNULL(SCHEMA_NAME(o.schema_id), N'') AS s, o.name AS n, "
                    + "CAST(ISNULL(OBJECTPROPERTY(o.object_id, 'IsEncrypted'), 0) AS int) AS enc, "
                    + "CAST(CASE WHEN m.definition IS NULL THEN 1 ELSE 0 END AS int) AS nodef "
                    + "FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id "
                    + "UNION ALL SELECT N'', t.name, "
                    + "CAST(ISNULL(OBJECTPROPERTY(t.object_id, 'IsEncrypted'), 0) AS int), "
                    + "CAST(CASE WHEN m.definition IS NULL THEN 1 ELSE 0 END AS int) "
                    + "FROM sys.triggers t JOIN sys.sql_modules m ON m.object_id = t.object_id "
                    + "WHERE t.parent_class = 0").Tables[0];
            }
            catch
            {
                // Any object that still cannot be scripted is left to the per-object handling.
                Report(progress, "Could not check module encryption; scripting everything and reporting failures.");
                // Any query failure leaves every SkipReason unset, so all modules are attempted
                // and failures are reported one by one.
                return;
            }

            // Keyed by schema and name together.
            Dictionary<string, string> skip = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (System.Data.DataRow r in t.Rows)
            {
                string reason = ModuleSkipReason(Convert.ToInt32(r["enc"]) == 1, Convert.ToInt32(r["nodef"]) == 1);
                // Only rows with a reason are stored; a module that is both encrypted and hidden
                // reports encryption.
                if (reason != null) skip[ModuleKey(Convert.ToString(r["s"]), Convert.ToString(r["n"]))] = reason;
            }

            foreach (Item i in items)
            {
                // Only module-bearing folders are matched, so a table sharing a module's schema
                // and name is never marked.
                if (i.Folder != "Views" && i.Folder != "StoredProcedures"
                    && i.Folder != "Functions" && i.Folder != "DatabaseTriggers") continue;
                string reason;
                if (skip.TryGetValue(ModuleKey(i.Schema ?? "", i.Name), out reason)) i.SkipReason = reason;
            }
        }

        private static string ModuleKey(string schema, string name)
        {
            // The \x01 separator keeps keys distinct when a name contains a dot, e.g. schema "a.b"
            // with name "c" versus schema "a" with name "b.c".
            return schema + "\x01" + name;
        }

        /// <summary>
        /// A module's definition is available to a login when it is not encrypted and the login can see its
        /// definition. Everything else is surfaced as a skipped object with the reason.
        /// </summary>
        public static string ModuleSkipReason(bool encrypted, bool definitionHidden)
        {
            if (encrypted) return "WITH ENCRYPTION, definition is not readable";
            if (definitionHidden) return "your login lacks VIEW DEFINITION on it";
            return null;
        }

        /// <summary>SMO wraps real failures several levels deep; the bottom one names the cause.</summary>
        private static string Innermost(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        private static void Report(IProgress<string> p, string text)
        {
            if (p != null) p.Report(text);
        }
    }
}
