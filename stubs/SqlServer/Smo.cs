// Stand-in for SMO (Microsoft.SqlServer.Management.Smo): the objects AsBuilt reads, built from the
// JSON catalog (Catalog.cs), and a Scripter that writes each object's T-SQL from its catalog entry,
// honouring the options that change the output (permissions, extended properties, role memberships).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace Microsoft.SqlServer.Management.Smo
{
    public abstract class SqlSmoObject
    {
        internal Dictionary<string, object> Data;
        internal Server Owner;

        internal string Str(string key, string fallback = null) { return Catalog.Str(Data, key, fallback); }
        internal bool Flag(string key) { return Catalog.Bool(Data, key); }
        internal DateTime Modified
        {
            // A missing or unparsable "modified" gives a fixed date rather than failing, where SMO
            // reads the real modification date from the server.
            get { DateTime d; return DateTime.TryParse(Str("modified"), out d) ? d : new DateTime(2024, 1, 1); }
        }

        internal static List<T> Load<T>(Server owner, Dictionary<string, object> parent, string key) where T : SqlSmoObject, new()
        {
            var list = new List<T>();
            foreach (var d in Catalog.List(parent, key)) list.Add(new T { Data = d, Owner = owner });
            return list;
        }
    }

    public abstract class NamedSmoObject : SqlSmoObject
    {
        public string Name { get { return Str("name"); } }
    }

    public abstract class ScriptSchemaObjectBase : NamedSmoObject
    {
        public string Schema { get { return Str("schema", "dbo"); } }
    }

    public class FailedOperationException : Exception
    {
        public FailedOperationException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class Server : NamedSmoObject
    {
        Dictionary<string, object> _entry;

        public Server(ServerConnection connection)
        {
            ConnectionContext = connection;
            Owner = this;
        }

        public ServerConnection ConnectionContext { get; private set; }

        /// <summary>Connects on first use, as SMO does; an unknown server fails here.</summary>
        internal Dictionary<string, object> Entry
        {
            // Cached for this Server object, so later catalog edits are not seen through it.
            // ServerConnection calls read the file again each time.
            get { return _entry ?? (_entry = Catalog.Server(ConnectionContext.ServerInstance)); }
        }

        public new string Name { get { return Catalog.Str(Entry, "name"); } }
        /// <summary>
        /// Each get builds a new collection that loads on first use, so Refresh on one does not
        /// carry over; SMO keeps one collection per server.
        /// </summary>
        public SmoCollection<Database> Databases { get { return new SmoCollection<Database>(() => Load<Database>(this, Entry, "databases")); } }
        public SmoCollection<Login> Logins { get { return new SmoCollection<Login>(() => Load<Login>(this, Entry, "logins")); } }
        public SmoCollection<ServerRole> Roles { get { return new SmoCollection<ServerRole>(() => Load<ServerRole>(this, Entry, "serverRoles")); } }
        public SmoCollection<LinkedServer> LinkedServers { get { return new SmoCollection<LinkedServer>(() => Load<LinkedServer>(this, Entry, "linkedServers")); } }
        public SmoCollection<Credential> Credentials { get { return new SmoCollection<Credential>(() => Load<Credential>(this, Entry, "credentials")); } }
        public SmoCollection<ServerDdlTrigger> Triggers { get { return new SmoCollection<ServerDdlTrigger>(() => Load<ServerDdlTrigger>(this, Entry, "serverTriggers")); } }
        public JobServer JobServer { get { return new JobServer(this); } }
        public Configuration Configuration { get { return new Configuration(this); } }

        /// <summary>An optimisation on SQL Server; nothing to do over a catalog.</summary>
        public void SetDefaultInitFields(Type typeObject, params string[] fields) { }
    }

    public sealed class Database : NamedSmoObject
    {
        public Server Parent { get { return Owner; } }
        SmoCollection<T> Of<T>(string key) where T : NamedSmoObject, new() { return new SmoCollection<T>(() => Load<T>(Owner, Data, key)); }

        public SmoCollection<Schema> Schemas { get { return Of<Schema>("schemas"); } }
        public SmoCollection<Table> Tables { get { return Of<Table>("tables"); } }
        public SmoCollection<View> Views { get { return Of<View>("views"); } }
        public SmoCollection<StoredProcedure> StoredProcedures { get { return Of<StoredProcedure>("procedures"); } }
        public SmoCollection<UserDefinedFunction> UserDefinedFunctions { get { return Of<UserDefinedFunction>("functions"); } }
        public SmoCollection<UserDefinedTableType> UserDefinedTableTypes { get { return Of<UserDefinedTableType>("tableTypes"); } }
        public SmoCollection<UserDefinedDataType> UserDefinedDataTypes { get { return Of<UserDefinedDataType>("dataTypes"); } }
        public SmoCollection<UserDefinedType> UserDefinedTypes { get { return Of<UserDefinedType>("clrTypes"); } }
        public SmoCollection<XmlSchemaCollection> XmlSchemaCollections { get { return Of<XmlSchemaCollection>("xmlSchemaCollections"); } }
        public SmoCollection<Synonym> Synonyms { get { return Of<Synonym>("synonyms"); } }
        public SmoCollection<Sequence> Sequences { get { return Of<Sequence>("sequences"); } }
        public SmoCollection<DatabaseDdlTrigger> Triggers { get { return Of<DatabaseDdlTrigger>("triggers"); } }
        public SmoCollection<PartitionFunction> PartitionFunctions { get { return Of<PartitionFunction>("partitionFunctions"); } }
        public SmoCollection<PartitionScheme> PartitionSchemes { get { return Of<PartitionScheme>("partitionSchemes"); } }
        public SmoCollection<FullTextCatalog> FullTextCatalogs { get { return Of<FullTextCatalog>("fullTextCatalogs"); } }
        public SmoCollection<SqlAssembly> Assemblies { get { return Of<SqlAssembly>("assemblies"); } }
        public SmoCollection<DatabaseRole> Roles { get { return Of<DatabaseRole>("roles"); } }
        public SmoCollection<User> Users { get { return Of<User>("users"); } }

        /// <summary>An optimisation on SQL Server; nothing to do over a catalog.</summary>
        public void PrefetchObjects(Type objectType, ScriptingOptions scriptingOptions) { }

        public DataSet ExecuteWithResults(string sqlCommand)
        {
            return Catalog.Select(Owner.Entry, sqlCommand);
        }
    }

    public sealed class Schema : NamedSmoObject { public bool IsSystemObject { get { return Flag("system"); } } }
    public sealed class Table : ScriptSchemaObjectBase
    {
        public bool IsSystemObject { get { return Flag("system"); } }
        public DateTime DateLastModified { get { return Modified; } }
    }
    public sealed class View : ScriptSchemaObjectBase
    {
        public bool IsSystemObject { get { return Flag("system"); } }
        public DateTime DateLastModified { get { return Modified; } }
    }
    public sealed class StoredProcedure : ScriptSchemaObjectBase
    {
        public bool IsSystemObject { get { return Flag("system"); } }
        public DateTime DateLastModified { get { return Modified; } }
    }
    public sealed class UserDefinedFunction : ScriptSchemaObjectBase
    {
        public bool IsSystemObject { get { return Flag("system"); } }
        public DateTime DateLastModified { get { return Modified; } }
    }
    public sealed class DatabaseDdlTrigger : NamedSmoObject
    {
        public bool IsSystemObject { get { return Flag("system"); } }
        public DateTime DateLastModified { get { return Modified; } }
    }
    public sealed class UserDefinedTableType : ScriptSchemaObjectBase { }
    public sealed class UserDefinedDataType : ScriptSchemaObjectBase { }
    public sealed class UserDefinedType : ScriptSchemaObjectBase { }
    public sealed class XmlSchemaCollection : ScriptSchemaObjectBase { }
    public sealed class Synonym : ScriptSchemaObjectBase { }
    public sealed class Sequence : ScriptSchemaObjectBase { }
    public sealed class PartitionFunction : NamedSmoObject { }
    public sealed class PartitionScheme : NamedSmoObject { }
    public sealed class FullTextCatalog : NamedSmoObject { }
    public sealed class SqlAssembly : NamedSmoObject { public bool IsSystemObject { get { return Flag("system"); } } }
    public sealed class DatabaseRole : NamedSmoObject { public bool IsFixedRole { get { return Flag("fixed"); } } }
    public sealed class User : NamedSmoObject { public bool IsSystemObject { get { return Flag("system"); } } }

    public enum LoginType
    {
        WindowsUser = 0,
        WindowsGroup = 1,
        SqlLogin = 2
    }

    public sealed class Login : NamedSmoObject
    {
        public LoginType LoginType { get { return (LoginType)Enum.Parse(typeof(LoginType), Str("type", "SqlLogin")); } }
        public DateTime DateLastModified { get { return Modified; } }
    }

    public sealed class ServerRole : NamedSmoObject
    {
        public bool IsFixedRole { get { return Flag("fixed"); } }

        public StringCollection EnumMemberNames()
        {
            var names = new StringCollection();
            foreach (var m in Catalog.Strings(Data, "members")) names.Add(m);
            return names;
        }
    }

    public sealed class LinkedServer : NamedSmoObject { public DateTime DateLastModified { get { return Modified; } } }
    public sealed class Credential : NamedSmoObject { public DateTime DateLastModified { get { return Modified; } } }
    public sealed class ServerDdlTrigger : NamedSmoObject { public DateTime DateLastModified { get { return Modified; } } }

    public sealed class Configuration
    {
        readonly Server _server;
        internal Configuration(Server server) { _server = server; }

        public List<ConfigProperty> Properties
        {
            get
            {
                var list = new List<ConfigProperty>();
                foreach (var d in Catalog.List(_server.Entry, "configuration"))
                    list.Add(new ConfigProperty { DisplayName = Catalog.Str(d, "name"), ConfigValue = Convert.ToInt32(d["value"]) });
                return list;
            }
        }
    }

    public sealed class ConfigProperty
    {
        public string DisplayName { get; internal set; }
        public int ConfigValue { get; internal set; }
    }
}
