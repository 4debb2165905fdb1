// Stand-in for SQL Server Management Studio as the AsBuilt extension sees it: loads the extension's
// assembly, creates and initialises its package as SSMS does, puts the named servers in Object
// Explorer (connections to the SQL Server stand-in), runs a real main thread for
// SwitchToMainThreadAsync, and prints the status bar's text and AutoPusher's log lines.
//
//   mono ssms-standin.exe --server SQL01 [--server ...] [--extension AsBuilt.dll]     Ctrl+C ends it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Calralio.AsBuilt.Stubs
{
    /// <summary>
    /// GlobalInvoke never runs a command and always returns false, unlike
    /// System.ComponentModel.Design.MenuCommandService, which invokes a matching added command and
    /// returns true.
    /// </summary>
    public static class SsmsHost
    {
        static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public static Thread MainThread { get; private set; }
        /// <summary>Everything the status bar showed, in order.</summary>
        public static readonly List<string> StatusTexts = new List<string>();
        public static readonly List<CommandID> Commands = new List<CommandID>();

        public static int Main(string[] args)
        {
            var servers = new List<string>();
            var extension = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AsBuilt.dll");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--server") servers.Add(args[i + 1]);
                else if (args[i] == "--extension") extension = args[i + 1];
                else { Console.Error.WriteLine("Unknown option " + args[i]); return 2; }
            }
            var package = Start(Assembly.LoadFrom(extension), servers);
            Console.WriteLine("SSMS stand-in: " + package.GetType().FullName + " loaded; Object Explorer has " + string.Join(", ", servers) + ". Ctrl+C ends it.");
            var ended = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; ended.Set(); };
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calralio", "AsBuilt", "autopush.log");
            long read = File.Exists(log) ? new FileInfo(log).Length : 0;
            while (!ended.WaitOne(1000))
            {
                if (!File.Exists(log) || new FileInfo(log).Length <= read) continue;
                using (var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    f.Seek(read, SeekOrigin.Begin);
                    var text = new StreamReader(f).ReadToEnd();
                    read += f.Length - read;
                    foreach (var line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("[log] " + line.TrimEnd());
                }
            }
            package.Dispose();
            return 0;
        }

        /// <summary>
        /// Starts the main thread, registers SSMS's services, and creates and initialises the
        /// extension's package on it, as SSMS does when it loads the extension.
        /// </summary>
        public static AsyncPackage Start(Assembly extension, IEnumerable<string> servers)
        {
            lock (Services)
            {
                Services[typeof(IObjectExplorerService)] = new ObjectExplorer(servers);
                Services[typeof(SVsStatusbar)] = new StatusBar();
                Services[typeof(IMenuCommandService)] = new MenuCommands();
            }
            Type[] types;
            // Types built on WPF cannot load here; the package is not one of them.
            try { types = extension.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            var type = types.First(t => t != null && typeof(AsyncPackage).IsAssignableFrom(t) && !t.IsAbstract);
            var ready = new TaskCompletionSourceHolder();
            var context = new MainThreadContext();
            MainThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(context);
                var jtc = new JoinableTaskContext(Thread.CurrentThread, context);
                var package = (AsyncPackage)Activator.CreateInstance(type);
                package.JoinableTaskFactory = jtc.Factory;
                jtc.Factory.RunAsync(async () =>
                {
                    try { await package.Initialize(package.DisposalToken); ready.Set(package, null); }
                    catch (Exception ex) { ready.Set(null, ex); }
                });
                context.Run();
            }) { IsBackground = true, Name = "SSMS main thread" };
            MainThread.Start();
            return ready.Wait();
        }

        internal static object Service(Type type)
        {
            lock (Services)
            {
                object s;
                return Services.TryGetValue(type, out s) ? s : null;
            }
        }

        sealed class TaskCompletionSourceHolder
        {
            readonly ManualResetEventSlim _done = new ManualResetEventSlim();
            AsyncPackage _package;
            Exception _error;

            public void Set(AsyncPackage package, Exception error) { _package = package; _error = error; _done.Set(); }

            public AsyncPackage Wait()
            {
                _done.Wait();
                if (_error != null) throw new InvalidOperationException("The package failed to initialise: " + _error.Message, _error);
                return _package;
            }
        }

        /// <summary>The main thread's message loop: what is posted to it runs on it, in order.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly BlockingCollection<Tuple<SendOrPostCallback, object>> _queue = new BlockingCollection<Tuple<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state) { _queue.Add(Tuple.Create(d, state)); }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() { return this; }

            public void Run()
            {
                foreach (var item in _queue.GetConsumingEnumerable())
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception ex) { Console.Error.WriteLine("[main thread] " + ex.Message); }
                }
            }
        }

        sealed class ObjectExplorer : IObjectExplorerService
        {
            readonly List<string> _servers;

            public ObjectExplorer(IEnumerable<string> servers) { _servers = servers.ToList(); }

            public INodeInformation FindNode(string context)
            {
                var m = Regex.Match(context ?? "", @"^Server\[@Name='((?:[^']|'')*)'\]$");
                if (!m.Success) return null;
                var name = _servers.FirstOrDefault(s => string.Equals(s, m.Groups[1].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase));
                return name == null ? null : new Node(name);
            }
        }

        sealed class Node : INodeInformation
        {
            readonly string _server;
            public Node(string server) { _server = server; }
            public object Connection { get { return new SqlConnectionInfo(_server); } }
            public string NavigationContext { get { return "Server[@Name='" + _server.Replace("'", "''") + "']"; } }
        }

        sealed class StatusBar : IVsStatusbar
        {
            public int SetText(string pszText)
            {
                lock (StatusTexts) StatusTexts.Add(pszText);
                Console.WriteLine("[status bar] " + pszText);
                return 0;
            }
        }

        /// <summary>The shell's command table: the package adds its commands; menus do not run here.</summary>
        sealed class MenuCommands : IMenuCommandService
        {
            readonly List<MenuCommand> _commands = new List<MenuCommand>();

            public void AddCommand(MenuCommand command)
            {
                _commands.Add(command);
                lock (Commands) Commands.Add(command.CommandID);
                Console.WriteLine("[menu] command added: " + command.CommandID);
            }

            public MenuCommand FindCommand(CommandID commandID) { return _commands.FirstOrDefault(c => c.CommandID.Equals(commandID)); }
            public void RemoveCommand(MenuCommand command) { _commands.Remove(command); }
            /// <summary>
            /// Always false without looking at the added commands, where MenuCommandService invokes
            /// a command found by FindCommand and returns true.
            /// </summary>
            public bool GlobalInvoke(CommandID commandID) { return false; }
            /// <summary>
            /// The verb is dropped, so Verbs stays empty, unlike MenuCommandService, which keeps
            /// added verbs in its Verbs collection.
            /// </summary>
            public void AddVerb(DesignerVerb verb) { }
            public void RemoveVerb(DesignerVerb verb) { }
            public void ShowContextMenu(CommandID menuID, int x, int y) { }
            public DesignerVerbCollection Verbs { get { return new DesignerVerbCollection(); } }
        }
    }
}
