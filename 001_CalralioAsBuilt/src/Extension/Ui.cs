using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Calralio.AsBuilt
{
    /// <summary>The extension's small pieces of UI: WPF for its windows, SSMS's status bar for the timer.</summary>
    internal static class Ui
    {
        public static TextBlock Hint(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 6, 0, 0)
            };
        }

        public static Button Button(string text, bool isDefault, bool isCancel)
        {
            return new Button
            {
                Content = text,
                IsDefault = isDefault,
                IsCancel = isCancel,
                MinWidth = 86,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8, 0, 0, 0)
            };
        }

        /// <summary>Puts the buttons under the panel and scrolls the whole when the screen is too short for it.</summary>
        public static void FitToScreen(Window window, Panel panel, Panel buttons)
        {
            panel.Children.Add(buttons);
            window.MaxHeight = SystemParameters.WorkArea.Height;
            window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        public static void Inform(string text)
        {
            MessageBox.Show(text, "AsBuilt", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void Warn(string text)
        {
            MessageBox.Show(text, "AsBuilt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>SSMS's status bar; no WPF, so the timer can call it on the main thread without a window.</summary>
        public static void SetStatus(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var bar = AsyncPackage.GetGlobalService(typeof(SVsStatusbar)) as IVsStatusbar;
            if (bar != null) bar.SetText(text);
        }
    }
}
