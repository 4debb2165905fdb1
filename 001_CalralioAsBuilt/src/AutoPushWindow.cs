/*
 * Lists every target that is set to push automatically and shows the last result the background
 * timer reported for each. The list is rebuilt from AutoPusher.Snapshot() when the window loads
 * and every three seconds after that. The buttons work on the selected row: "Push now" asks
 * AutoPusher for an early run, "Turn off" clears the target's setting, and "Open log" shows the
 * automatic-push log in Notepad. The selection survives each rebuild because it is matched again
 * by server and database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;

namespace Calralio.AsBuilt
{
    internal sealed class AutoPushWindow : DialogWindow
    {
        private readonly ListView _list = new ListView
        {
            // A fixed height: more rows scroll inside the list, so the window stays on screen.
            Height = 220
        };
        /// <summary>
        /// Shown only when the snapshot has no rows. Reload sets its visibility on every pass.
        /// </summary>
        private readonly TextBlock _empty;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Reload can touch the list directly. It runs
        /// only between Loaded and Closed, which lets the Last result column follow the background
        /// timer while the window is open.
        /// </summary>
        private readonly DispatcherTimer _refresh = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };

        public AutoPushWindow()
        {
            Title = "AsBuilt automatic pushes";
            Width = 720; // Height: SizeToContent.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            HasMaximizeButton = false;
            HasMinimizeButton = false;

            var panel = new StackPanel { Margin = new Thickness(14) };

            // The interval is read once, when the window is built, so a change made while it is
            // open shows only after it is reopened.
            panel.Children.Add(new TextBlock
            {
                Text = "Every " + Settings.AutoPushMinutes + " minutes while SSMS is open and connected to the server.",
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(Ui.Hint(
                "A run commits only when the schema changed. Change the interval in Tools > Options > AsBuilt. "
                + "Turn a database on from its Push dialog (right-click > Push schema to GitHub)."));

            // Each column binds to a Row property by name. A misspelt name gives no error and
            // simply leaves that column empty.
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Database", Width = 150,
                DisplayMemberBinding = new System.Windows.Data.Binding("Shown") });
            view.Columns.Add(new GridViewColumn { Header = "Server", Width = 120,
                DisplayMemberBinding = new System.Windows.Data.Binding("Server") });
            view.Columns.Add(new GridViewColumn { Header = "Repository", Width = 150,
                DisplayMemberBinding = new System.Windows.Data.Binding("Repo") });
            view.Columns.Add(new GridViewColumn { Header = "Last result", Width = 260,
                DisplayMemberBinding = new System.Windows.Data.Binding("Status") });
            _list.View = view;
            _list.Margin = new Thickness(0, 10, 0, 0);
            _list.SelectionMode = SelectionMode.Single;
            panel.Children.Add(_list);

            _empty = Ui.Hint("No database is set to push automatically.");
            panel.Children.Add(_empty);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            Button log = Ui.Button("Open log", false, false);
            Button pushNow = Ui.Button("Push now", false, false);
            Button off = Ui.Button("Turn off", false, false);
            Button close = Ui.Button("Close", true, true);

            log.Click += delegate { ThreadHelper.ThrowIfNotOnUIThread(); OpenLog(); };
            pushNow.Click += delegate
            {
                Row row = _list.SelectedItem as Row;
                if (row == null) return;
                // PushSoon only flags the target and queues a run, so the reload right after it
                // may still show the old status. A later three-second tick shows "Pushing..." and
                // then the result.
                AutoPusher.PushSoon(row.Server, row.Database);
                Reload();
            };
            off.Click += delegate
            {
                Row row = _list.SelectedItem as Row;
                if (row == null) return;
                // Snapshot lists only targets whose AutoPush flag is set, so once this is saved
                // the row drops out on the reload.
                Settings.SetAutoPush(row.Server, row.Database, false);
                Reload();
            };
            close.Click += delegate { Close(); };

            buttons.Children.Add(log);
            buttons.Children.Add(pushNow);
            buttons.Children.Add(off);
            buttons.Children.Add(close);

            Ui.FitToScreen(this, panel, buttons);

            _refresh.Tick += delegate { Reload(); };
            // Reloading before the timer starts fills the list at once instead of after the first
            // three-second interval.
            Loaded += delegate { Reload(); _refresh.Start(); };
            // Stopping the timer keeps it from reloading a window that has already closed.
            Closed += delegate { _refresh.Stop(); };
        }

        /// <summary>
        /// Replaces the whole ItemsSource with new Row objects, so the old selection can't be found
        /// by reference. It is remembered as "server|database" and looked up again in the new rows.
        /// </summary>
        private void Reload()
        {
            Row selected = _list.SelectedItem as Row;
            string selectedKey = selected != null ? selected.Server + "|" + selected.Database : null;

            var rows = new List<Row>();
            foreach (AutoPushState s in AutoPusher.Snapshot())
            {
                rows.Add(new Row
                {
                    Server = s.Server,
                    Database = s.Database,
                    Shown = String.IsNullOrEmpty(s.Database) ? "(server objects)" : s.Database,
                    Repo = s.Repo,
                    Status = s.Status
                });
            }
            _list.ItemsSource = rows;
            foreach (Row row in rows)
            {
                // The loop doesn't stop at the first match. When two rows share a server and
                // database (one per repository), the last one ends up selected.
                if (row.Server + "|" + row.Database == selectedKey) _list.SelectedItem = row;
            }
            // Falls back to the first row so that Push now and Turn off have a target straight
            // away.
            if (_list.SelectedItem == null && rows.Count > 0) _list.SelectedIndex = 0;
            _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OpenLog()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // The log file only exists after the first logged run, so an informative message is
            // shown instead of opening Notepad on a missing file.
            if (!File.Exists(AutoPusher.LogPath))
            {
                Ui.Inform("Nothing logged yet. The log is written after the first automatic push.");
                return;
            }
            try
            {
                // The path is quoted so a data folder with spaces opens as one file. Only this
                // process's handle to notepad is released; notepad stays open.
                using (Process.Start("notepad.exe", "\"" + AutoPusher.LogPath + "\"")) { }
            }
            catch (Exception ex)
            {
                Ui.Warn("Could not open the log: " + ex.Message);
            }
        }

        /// <summary>
        /// Plain properties with no change notification are enough here, because Reload never edits
        /// a row; it swaps in a new list.
        /// </summary>
        private sealed class Row
        {
            public string Server { get; set; }
            public string Database { get; set; }
            public string Shown { get; set; }
            public string Repo { get; set; }
            public string Status { get; set; }
        }
    }
}
