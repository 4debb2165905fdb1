// Stand-in for SSMS's own Object Explorer interfaces (SqlWorkbench.Interfaces.dll, which is not on
// NuGet): only the members AsBuilt calls. A build given SsmsFolder references SSMS's real assembly.
namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
    public interface IObjectExplorerService
    {
        /// <summary>The node at a navigation context such as Server[@Name='SQL01'], or null.</summary>
        INodeInformation FindNode(string context);
    }

    public interface INodeInformation
    {
        /// <summary>The node's connection; a SqlConnectionInfo for a SQL Server node.</summary>
        object Connection { get; }

        string NavigationContext { get; }
    }
}
