// Stand-in for Microsoft.Data.SqlClient and SMO's Microsoft.SqlServer.Management.Common, for
// machines where SqlClient cannot run and no SQL Server is there: a "connection" names a server
// of the JSON catalog that ASBUILT_SQL_CATALOG points at (see Catalog.cs). Only what AsBuilt calls.
using System;
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public void Dispose() { }
    }

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource { get { return Get("Data Source", "Server"); } set { this["Data Source"] = value; } }
        public string InitialCatalog { get { return Get("Initial Catalog", "Database"); } set { this["Initial Catalog"] = value; } }
        public string UserID { get { return Get("User ID", "UID"); } set { this["User ID"] = value; } }
        public string Password { get { return Get("Password", "PWD"); } set { this["Password"] = value; } }
        public string ApplicationName { get { return Get("Application Name", "App"); } set { this["Application Name"] = value; } }
        public bool IntegratedSecurity { get { return IsTrue(Get("Integrated Security", "Trusted_Connection")); } set { this["Integrated Security"] = value; } }
        public bool TrustServerCertificate { get { return IsTrue(Get("Trust Server Certificate", "TrustServerCertificate")); } set { this["Trust Server Certificate"] = value; } }

        string Get(string key, string synonym)
        {
            object v;
            if (TryGetValue(key, out v) || TryGetValue(synonym, out v)) return Convert.ToString(v);
            return "";
        }

        static bool IsTrue(string v)
        {
            return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("sspi", StringComparison.OrdinalIgnoreCase)
                || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Microsoft.SqlServer.Management.Common
{
    using Microsoft.Data.SqlClient;

    public enum FixedServerRoles
    {
        None = 0,
        SysAdmin = 1
    }

    public sealed class SqlConnectionInfo
    {
        public SqlConnectionInfo(string serverName)
        {
            ServerName = serverName;
        }

        public string ServerName { get; set; }
    }

    public sealed class ServerConnection
    {
        public ServerConnection(SqlConnection connection)
        {
            ServerInstance = new SqlConnectionStringBuilder(connection.ConnectionString).DataSource;
        }

        public ServerConnection(SqlConnectionInfo connection)
        {
            ServerInstance = connection.ServerName;
        }

        public string ServerInstance { get; private set; }

        public System.Data.DataSet ExecuteWithResults(string sqlCommand)
        {
            // Unlike SMO, which sends any batch to the server, this runs only a single SELECT over
            // the catalog's rows.
            return Microsoft.SqlServer.Management.Smo.Catalog.Select(Microsoft.SqlServer.Management.Smo.Catalog.Server(ServerInstance), sqlCommand);
        }

        public bool IsInFixedServerRole(FixedServerRoles role)
        {
            var server = Microsoft.SqlServer.Management.Smo.Catalog.Server(ServerInstance);
            // Only SysAdmin can come out true, read from the catalog's flag.
            return role == FixedServerRoles.SysAdmin && Microsoft.SqlServer.Management.Smo.Catalog.Bool(server, "sysadmin");
        }

        /// <summary>Nothing stays open between calls here.</summary>
        public void Disconnect() { }
    }

    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception inner) : base(message, inner) { }
    }

    public class ExecutionFailureException : Exception
    {
        public ExecutionFailureException(string message, Exception inner) : base(message, inner) { }
    }
}
