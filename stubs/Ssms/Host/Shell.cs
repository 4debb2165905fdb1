// Stand-in for the Visual Studio shell members the AsBuilt extension calls
// (Microsoft.VisualStudio.Shell.15.0), for machines where the real assembly cannot run (it needs
// WPF): same namespaces and signatures, doing what the shell does for them, with SsmsHost (Host.cs)
// as the program around them. Microsoft.VisualStudio.Threading is the real package.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    public sealed class ServiceProgressData
    {
    }

    [Flags]
    public enum PackageAutoLoadFlags
    {
        None = 0,
        BackgroundLoad = 2
    }

    /// <summary>Registration that SSMS reads from the package's pkgdef; here they only describe it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(string resourceID, int version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUiContextGuid, PackageAutoLoadFlags flags)
        {
            LoadGuid = new Guid(cmdUiContextGuid);
            Flags = flags;
        }

        public Guid LoadGuid { get; private set; }
        public PackageAutoLoadFlags Flags { get; private set; }
    }

    public abstract class AsyncPackage : IDisposable
    {
        readonly CancellationTokenSource _disposal = new CancellationTokenSource();

        public JoinableTaskFactory JoinableTaskFactory { get; internal set; }

        public CancellationToken DisposalToken
        {
            get { return _disposal.Token; }
        }

        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            return Task.CompletedTask;
        }

        internal Task Initialize(CancellationToken ct)
        {
            return InitializeAsync(ct, null);
        }

        public Task<object> GetServiceAsync(Type serviceType)
        {
            return Task.FromResult(GetGlobalService(serviceType));
        }

        public static object GetGlobalService(Type serviceType)
        {
            return Calralio.AsBuilt.Stubs.SsmsHost.Service(serviceType);
        }

        public void Dispose()
        {
            _disposal.Cancel();
        }
    }

    public static class ThreadHelper
    {
        public static void ThrowIfNotOnUIThread(string callerMemberName = "")
        {
            if (Thread.CurrentThread != Calralio.AsBuilt.Stubs.SsmsHost.MainThread)
                throw new System.Runtime.InteropServices.COMException(callerMemberName + " must be called on the UI thread.");
        }
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    public interface IVsStatusbar
    {
        int SetText(string pszText);
    }

    public interface SVsStatusbar
    {
    }
}

namespace Microsoft.VisualStudio.PlatformUI
{
    /// <summary>The shell's themed dialog; WPF does not run here, so it is compiled but never shown.</summary>
    public class DialogWindow : System.Windows.Window
    {
        public bool HasMaximizeButton { get; set; }
        public bool HasMinimizeButton { get; set; }

        public bool? ShowModal()
        {
            return ShowDialog();
        }
    }
}
