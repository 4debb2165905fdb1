using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Calralio.AsBuilt
{
    /// <summary>A database (or, with no DatabaseName, a server) and the Object Explorer connection to reach it.</summary>
    internal sealed class SelectedDatabase
    {
        public string ServerName;
        public string DatabaseName;
        public SqlConnectionInfo Connection;

        /// <summary>A server of its own on the Object Explorer connection; the caller disconnects it.</summary>
        public Server OpenServer()
        {
            return new Server(new ServerConnection(Connection));
        }
    }
}
