/*
 * Downloads an update installer into a temporary folder while a progress window shows status, then
 * starts the installer silently and closes the main window. The instance field _window is the
 * in-progress guard: while it holds a window, further Install calls only bring that window
 * forward. The window's Cancel button and its Closing handler both cancel the download token until
 * ShowInstalling or CloseQuietly marks the close as quiet. A download error or a failed process
 * start closes the window and calls Failed, which offers to open the installer file or the
 * download link instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using DalsaLin.Direct;

namespace DalsaLin.Shell
{
    /// <summary>A silent in-place application update.</summary>
    public sealed class SelfUpdate
    {
        /// <summary>One application-wide updater.</summary>
        public static SelfUpdate Shared { get; } = new();

        /// <summary>
        /// With an infinite timeout, a long download is never cut off by the client's default
        /// limit, so only the cancellation token ends it. The client is static and reused by every
        /// install.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// The folder is emptied before each download, so a stale installer is never run.
        /// </summary>
        static string Folder => Path.Combine(Path.GetTempPath(), "DalsaLin Update");
        /// <summary>
        /// Non-null while an update is in progress; reset by Close or by the window's Closed
        /// handler.
        /// </summary>
        UpdateProgressWindow? _window;

        /// <summary>Start downloading an update and, when it succeeds, install it.</summary>
        public async void Install(UpdateInfo update)
        {
            // A second request while one is running only raises the existing window, so downloads
            // never overlap.
            if (_window is not null) { _window.BringToFront(); return; }
            var installer = update.Installer;
            // With no installer there is nothing to download, so the failure dialog opens at once
            // and falls back to update.Download.
            if (installer is null) { Failed(update); return; }

            var cancel = new CancellationTokenSource();
            var window = new UpdateProgressWindow(cancel.Cancel);
            _window = window;
            // The reference check keeps a late Closed event from an older window from clearing a
            // newer one.
            window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
            window.Show();
            window.Activate();

            string path;
            try
            {
                // A previous update installer must not become a reusable executable payload.
                try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
                catch (Exception) { }

                var downloader = new UpdateDownloader(Http);
                // Progress<double> is created on the UI thread, so ShowDownloading runs there and
                // can touch controls; the reported fractions fit the bar's 0 to 1 range.
                path = await downloader.DownloadAsync(installer, Folder,
                    new Progress<double>(window.ShowDownloading), cancel.Token);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Reached when the user cancels, either with the button or by closing the window.
                // It closes quietly, with no failure dialog. A cancellation the token did not
                // request falls to the general handler and counts as a failure.
                Close();
                return;
            }
            catch (Exception)
            {
                Close();
                Failed(update);
                return;
            }

            // Each catch returns, so path is always assigned here.
            QuitAndInstall(path, update);
        }

        void QuitAndInstall(string path, UpdateInfo update)
        {
            // If the progress window is already gone, the installer is not started.
            var window = _window;
            if (window is null) return;
            // This hides Cancel and sets the quiet flag, so closing the window from here on no
            // longer cancels anything.
            window.ShowInstalling();

            // The installer runs silently, without restart prompts, and relaunches the app.
            try
            {
                var process = new ProcessStartInfo(path,
                    "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH")
                {
                    UseShellExecute = true
                };
                // The app does not wait for the installer, so the returned handle, which can be
                // null, is disposed at once.
                Process.Start(process)?.Dispose();
            }
            catch (Exception)
            {
                // Nothing is changed until the installer is successfully started.
                Close();
                Failed(update);
                return;
            }

            // Only close after the installer process is running.
            (Application.Current as App)?.MainWindow?.Close();
        }

        void Close()
        {
            // CloseQuietly stops the window's Closing handler from firing the cancel action again.
            _window?.CloseQuietly();
            _window = null;
        }

        /// <summary>
        /// Button index 0, Download, opens the installer file, or the download link when there is
        /// no installer. Cancel does nothing.
        /// </summary>
        static async void Failed(UpdateInfo update)
        {
            var alert = new AlertDialog(Strings.Get("Update_FailedTitle"), Strings.Get("Update_FailedText"),
                new[] { Strings.Get("Update_Download"), Strings.Get("Common_Cancel") }, 1, 0);
            if (await alert.Present() == 0)
                ThisPC.Open(update.Installer?.File ?? update.Download);
        }
    }

    /// <summary>
    /// A fixed-width, topmost dialog with a status line, a progress bar and a Cancel button, driven
    /// by SelfUpdate.
    /// </summary>
    sealed class UpdateProgressWindow : Window
    {
        readonly System.Windows.Controls.TextBlock _status;
        readonly System.Windows.Controls.ProgressBar _bar;
        readonly System.Windows.Controls.Button _button;
        Action _cancel;
        /// <summary>
        /// When true, closing the window does not call the cancel action.
        /// </summary>
        bool _closingQuietly;

        public UpdateProgressWindow(Action cancel)
        {
            // An implicit style applies only to the exact type, so this subclass must look up the
            // Window style explicitly.
            SetResourceReference(StyleProperty, typeof(Window));
            Title = Strings.Get("Title_Update");
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;

            _cancel = cancel;
            var root = new System.Windows.Controls.Grid { Margin = new Thickness(24, 22, 24, 20) };
            root.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            root.Children.Add(new System.Windows.Controls.Image
            {
                Source = AppIcons.Logo, Width = 52, Height = 52,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 18, 0)
            });

            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Strings.Get("Update_ProgressTitle"), FontSize = 18,
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            });
            _status = new System.Windows.Controls.TextBlock
            {
                Text = Strings.Get("Update_Preparing"), FontSize = 14, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // A polite live setting lets screen readers announce each status change.
            System.Windows.Automation.AutomationProperties.SetLiveSetting(_status, System.Windows.Automation.AutomationLiveSetting.Polite);
            stack.Children.Add(_status);
            // The bar stays indeterminate until the first progress report arrives.
            _bar = new System.Windows.Controls.ProgressBar
            {
                Minimum = 0, Maximum = 1, Margin = new Thickness(0, 14, 0, 0), IsIndeterminate = true
            };
            System.Windows.Automation.AutomationProperties.SetName(_bar, Strings.Get("Update_ProgressTitle"));
            stack.Children.Add(_bar);
            // IsCancel makes Escape click this button.
            _button = new System.Windows.Controls.Button
            {
                Content = Strings.Get("Common_Cancel"), MinWidth = 96,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0),
                IsCancel = true
            };
            _button.Click += (_, _) => _cancel();
            stack.Children.Add(_button);
            System.Windows.Controls.Grid.SetColumn(stack, 1);
            root.Children.Add(stack);
            Content = root;
            Closing += (_, args) => { if (!_closingQuietly) cancel(); };
        }

        /// <summary>
        /// A fraction of 0.25 fills a quarter of the bar.
        /// </summary>
        public void ShowDownloading(double fraction)
        {
            _status.Text = Strings.Get("Update_Downloading");
            _bar.IsIndeterminate = false;
            _bar.Value = fraction;
        }

        public void ShowInstalling()
        {
            _status.Text = Strings.Get("Update_Installing");
            _bar.Visibility = Visibility.Visible;
            _bar.IsIndeterminate = true;
            _button.Visibility = Visibility.Collapsed;
            _closingQuietly = true;
        }

        public void BringToFront()
        {
            // Showing or activating a window that is closing or closed would fail, so it returns
            // early.
            if (WindowClosing.IsClosingOrClosed(this)) return;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        /// <summary>Close without asking again when installation or disposal owns the window.</summary>
        public void CloseQuietly()
        {
            _closingQuietly = true;
            WindowClosing.CloseSafely(this);
        }
    }
}
