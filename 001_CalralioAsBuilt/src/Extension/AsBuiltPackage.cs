using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// What SSMS loads: starts the automatic pushes when SSMS starts, and adds the command
    /// (Tools > AsBuilt automatic pushes) that opens their window.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(PackageGuid)]
    public sealed class AsBuiltPackage : AsyncPackage
    {
        public const string PackageGuid = "6f1d2f3c-5b0e-4c8a-9a47-3f2d7c1b9e21";
        /// <summary>UICONTEXT_NoSolution: SSMS is open, which is when it has Object Explorer.</summary>
        const string NoSolution = "ADFC4E64-0397-11D1-9F4E-00A0C911004F";
        public static readonly Guid CommandSet = new Guid("0c3e54b8-2f4a-4d8e-8a61-7d5b9e2c4f10");
        public const int AutoPushWindowCommand = 0x0100;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            AutoPusher.Start(this);
            var commands = await GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService;
            if (commands != null)
                commands.AddCommand(new MenuCommand(OpenAutoPushWindow, new CommandID(CommandSet, AutoPushWindowCommand)));
        }

        static void OpenAutoPushWindow(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            new AutoPushWindow().ShowModal();
        }
    }
}
