using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;

namespace Calralio.AsBuilt
{
    /// <summary>Scripting for a push from SSMS: each call opens its own server from the selection and disconnects it.</summary>
    internal static class PushCommand
    {
        public static ScriptResult ScriptDatabase(SelectedDatabase selection, ScriptSettings settings, IProgress<string> progress, CancellationToken ct)
        {
            return WithServer(selection, server =>
            {
                Database db = server.Databases[selection.DatabaseName];
                if (db == null)
                    throw new PushRefusedException("Database '" + selection.DatabaseName + "' was not found on " + selection.ServerName + ".");
                return DatabaseScripter.Script(db, settings, progress, ct);
            });
        }

        public static ScriptResult ScriptServer(SelectedDatabase selection, ServerScriptSettings settings, IProgress<string> progress, CancellationToken ct)
        {
            return WithServer(selection, server => ServerScripter.Script(server, settings, progress, ct));
        }

        public static JobScriptResult ScriptAgentJobs(SelectedDatabase selection, List<string> jobs)
        {
            return WithServer(selection, server => AgentJobScripter.ScriptJobs(server, jobs, null, CancellationToken.None));
        }

        static T WithServer<T>(SelectedDatabase selection, Func<Server, T> work)
        {
            Server server = selection.OpenServer();
            try
            {
                return work(server);
            }
            finally
            {
                try { server.ConnectionContext.Disconnect(); } catch { }
            }
        }
    }
}
