using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Calralio.AsBuilt
{
    /// <summary>
    /// One database (or, with no database, the server's own objects) saved for pushing, as the
    /// push dialog writes it to settings.json.
    /// </summary>
    public sealed class SavedTarget
    {
        public string Server;
        /// <summary>Null or empty for the server's own objects.</summary>
        public string Database;
        public string Owner;
        public string Repo;
        public string Branch;
        public string Folder;
        public bool AutoPush;
        /// <summary>Null when Agent jobs are not managed; otherwise the jobs to push by name.</summary>
        public List<string> AgentJobs;
        public bool IncludePasswordHashes;
        /// <summary>"owner/repo" the user allowed to hold both kinds of scripts.</summary>
        public string MixedRepoAllowed;

        [ScriptIgnore]
        public bool IsServer
        {
            get { return string.IsNullOrEmpty(Database); }
        }

        /// <summary>The permission holds only for the repository it was given for.</summary>
        public bool MixedRepoAllowedFor(string owner, string repo)
        {
            return !string.IsNullOrEmpty(MixedRepoAllowed)
                && string.Equals(MixedRepoAllowed.Trim(), owner + "/" + repo, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// What AsBuilt keeps between runs, in files under DataFolder: settings.json, the token
    /// (protected for the current user) and the sign-in log.
    /// </summary>
    public static class Settings
    {
        sealed class Stored
        {
            public int AutoPushMinutes = 15;
            public string DefaultBranch = "main";
            public string OAuthClientId;
            public string ApiUrl;
            public string SignedInAs = "";
            public ScriptSettings Scripting = new ScriptSettings();
            public List<SavedTarget> Targets = new List<SavedTarget>();
        }

        static readonly object Gate = new object();
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Calralio.AsBuilt token");

        public static string DataFolder
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calralio", "AsBuilt");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string SettingsPath { get { return Path.Combine(DataFolder, "settings.json"); } }
        static string TokenPath { get { return Path.Combine(DataFolder, "token.dat"); } }

        /// <summary>The OAuth App's client id for the device flow, when one is configured; else null.</summary>
        public static string OAuthClientId
        {
            get { return Read().OAuthClientId; }
        }

        /// <summary>GitHub Enterprise Server's API for automatic pushes; null for GitHub itself.</summary>
        public static string ApiUrl
        {
            get { return Read().ApiUrl; }
        }

        public static string SignedInAs
        {
            get { return Read().SignedInAs ?? ""; }
            set { Change(s => s.SignedInAs = value ?? ""); }
        }

        public static int AutoPushMinutes
        {
            get { return Read().AutoPushMinutes; }
        }

        public static string DefaultBranch
        {
            get { var b = Read().DefaultBranch; return string.IsNullOrWhiteSpace(b) ? "main" : b.Trim(); }
        }

        public static ScriptSettings CurrentScriptSettings()
        {
            return Read().Scripting ?? new ScriptSettings();
        }

        public static List<SavedTarget> AllTargets()
        {
            var targets = Read().Targets ?? new List<SavedTarget>();
            targets.RemoveAll(t => t == null);
            return targets;
        }

        /// <summary>Turns automatic pushes on or off for the saved targets of this server and database.</summary>
        public static void SetAutoPush(string server, string database, bool on)
        {
            Change(s =>
            {
                foreach (var t in s.Targets ?? new List<SavedTarget>())
                    if (t != null && string.Equals(t.Server, server, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(t.Database ?? "", database ?? "", StringComparison.OrdinalIgnoreCase))
                        t.AutoPush = on;
            });
        }

        // ---- token ---------------------------------------------------------

        public static string LoadToken()
        {
            // Under the same lock as SaveToken, so a read never holds the file open while it is written.
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(TokenPath)) return null;
                    var bytes = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), Entropy, DataProtectionScope.CurrentUser);
                    var token = Encoding.UTF8.GetString(bytes);
                    return token.Length == 0 ? null : token;
                }
                catch (CryptographicException)
                {
                    // Written by another user or machine: as good as no token.
                    return null;
                }
            }
        }

        /// <summary>Stores the token for the current user only; null or empty removes it.</summary>
        public static void SaveToken(string token)
        {
            lock (Gate)
            {
                if (string.IsNullOrEmpty(token))
                {
                    if (File.Exists(TokenPath)) File.Delete(TokenPath);
                    return;
                }
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token.Trim()), Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(TokenPath, bytes);
            }
        }

        public static bool HasToken()
        {
            return LoadToken() != null;
        }

        /// <summary>Appends a line to signin.log, so a sign-in problem can be traced afterwards.</summary>
        public static void LogSignIn(string text)
        {
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(DataFolder, "signin.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
            }
        }

        // ---- the settings file ---------------------------------------------

        static Stored Read()
        {
            lock (Gate)
            {
                if (!File.Exists(SettingsPath)) return new Stored();
                return new JavaScriptSerializer().Deserialize<Stored>(File.ReadAllText(SettingsPath)) ?? new Stored();
            }
        }

        static void Change(Action<Stored> change)
        {
            lock (Gate)
            {
                var s = Read();
                change(s);
                File.WriteAllText(SettingsPath, Json.Write(s));
            }
        }
    }
}
