using System.Reflection;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell;

namespace Calralio.AsBuilt
{
    /// <summary>Object Explorer's own tree, which its service keeps in a non-public Tree property.</summary>
    internal static class ObjectExplorerHook
    {
        /// <summary>Null where the service or the property is not there.</summary>
        public static TreeView Tree
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                object explorer = AsyncPackage.GetGlobalService(typeof(IObjectExplorerService));
                if (explorer == null) return null;
                PropertyInfo tree = explorer.GetType().GetProperty("Tree", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return tree == null ? null : tree.GetValue(explorer, null) as TreeView;
            }
        }
    }
}
