/*
 * Runs the main window of a desktop uploader. It signs in through the API client, keeps the
 * account's file history list current through paged loads and a WebSocket event feed, and uploads
 * queued items one at a time. Menu buttons, drag and drop, the screenshot window, start-up
 * switches and a named pipe only add UploadQueueItem entries to a shared queue, or record one
 * switch to replay after sign-in. A single background loop started in the constructor drains that
 * queue and zips folders to temporary files before sending them. Both the window's thread and that
 * loop touch the queue, so it is locked around every enqueue, dequeue and clear, and worker
 * threads reach controls only through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using System.Collections;

using Microsoft.Win32;
using MIVIFEN;
using System.Security.Principal;

using Newtonsoft.Json;
using WebSocket4Net;

namespace application
{
    using Win32API;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Name of the named pipe that later launches use to pass their command line to this
        /// running window. MainWindow_Loaded and CommandLineArgsReaderCallback both create servers
        /// with it.
        /// </summary>
        internal const string PipeName = "MIVIFEN.Seldalix-for-windows";

        /// <summary>
        /// Event socket for account notifications. It is null while signed out, set by
        /// PushNotifications_Start and reset to null by PushNotifications_Stop.
        /// </summary>
        private WebSocket _wsPushNotifications = null;
        /// <summary>
        /// Item the upload loop is working on. The loop writes it, UploadProgressChanged reads it
        /// for the status text, and CompressDirectory reads it for its message.
        /// </summary>
        private UploadQueueItem _currentUploadItem;

        private readonly Seldalix.API _api;
        private readonly Tracking _tracking;

        /// <summary>
        /// Listening end of the pipe. It is replaced with a fresh instance after every connection,
        /// so only one client is served at a time.
        /// </summary>
        private NamedPipeServerStream _pipeServer;

        public MainWindow() {
            InitializeComponent();

            // The queue must exist before the worker task starts, because that task reads
            // _uploadQueue.Count straight away in its loop.
            _tracking = new Tracking();
            _api = new Seldalix.API("");
            _uploadQueue = new Queue<UploadQueueItem>();

            // Starts the queue loop for the lifetime of the window. It never returns, and it stays
            // idle while the queue is empty.
            Task.Factory.StartNew(() => UploadQueueTask());

            pgLogInForm.LogInAttempted += LogInForm_LogInAttempted;
            pgAuth_MyAccount.DeleteFile += Seldalix_DeleteFile;
            pgAuth_Settings.cmbPreloadRecentFiles.SelectionChanged += MainWindow_PreloadRecentFiles_SelectionChanged;

            mbMainMenu.AddButton("1", "Upload file", btnUploadFile_Click, MenuBar.Side.Left);
            mbMainMenu.AddButton("2", "Upload folder", btnUploadFolder_Click, MenuBar.Side.Left);
            mbMainMenu.AddButton("3", "Upload screenshot", btnUploadScreenshot_Click, MenuBar.Side.Left);
            mbMainMenu.AddButton("4", "Upload window grab", btnUploadWindowGrab_Click, MenuBar.Side.Left);
            // Only this button is kept, because the sign-in completion handler selects it together
            // with the account page.
            _btnMyAccount = mbMainMenu.AddButton("5", "My account", btnMyAccount_Click, MenuBar.Side.Right);
            mbMainMenu.AddButton("6", "About", btnAbout_Click, MenuBar.Side.Right);
            mbMainMenu.AddButton("7", "Settings", btnSettings_Click, MenuBar.Side.Right);
            mbMainMenu.AddButton("8", "Log out", btnLogout_Click, MenuBar.Side.Right);

            // A saved position is restored only when WinTop and WinLeft are both above -1. Otherwise
            // the window starts centred on the screen.
            if (Properties.Settings.Default.WinTop > -1 && Properties.Settings.Default.WinLeft > -1) {
                Top = Properties.Settings.Default.WinTop;
                Left = Properties.Settings.Default.WinLeft;
            }
            else {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Each command-line switch maps to a single post-login action. An unrecognised first
            // argument leaves the action at None, and the argument is later treated as a file
            // path.
            Topmost = Properties.Settings.Default.AlwaysOnTop;

            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1) {
                switch (args[1]) {
                    case "/upload-file":
                        _postLoginAction = PostLoginAction.UploadFile;
                        break;
                    case "/upload-folder":
                        _postLoginAction = PostLoginAction.UploadFolder;
                        break;
                    case "/upload-screenshot":
                        _postLoginAction = PostLoginAction.UploadScreenshot;
                        break;
                    case "/upload-window-grab":
                        _postLoginAction = PostLoginAction.UploadWindowGrab;
                        break;
                }
                // Records whether args[1] was consumed as a switch. For example, "app.exe
                // /upload-file a.txt" sets it to true and only a.txt is queued, while "app.exe
                // a.txt b.txt" leaves it false and both files are queued.
                _startUpSwitch = _postLoginAction != PostLoginAction.None;
            }

            // Saved credentials trigger an automatic sign-in. The stored password is encrypted, so
            // it is decrypted first and then handed to the form and to the sign-in call.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.Username) && !string.IsNullOrEmpty(Properties.Settings.Default.Password)) {
                var password = SecureConfig.ToInsecureString(SecureConfig.DecryptString(Properties.Settings.Default.Password));

                pgLogInForm.SetUsername(Properties.Settings.Default.Username);
                pgLogInForm.SetPassword(password);
                pgSigningIn.Visibility = Visibility.Visible;

                Seldalix_AttemptLogin(Properties.Settings.Default.Username, password);
                // Returns early so the empty sign-in form is not shown over the "signing in" page.
                return;
            }

            pgLogInForm.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handler for the sign-in form. It saves the username and the encrypted password to
        /// settings before trying them, so a successful sign-in is remembered. The
        /// UnauthorisedUserException branch of the sign-in call clears the password again.
        /// </summary>
        public void LogInForm_LogInAttempted(string username, string password) {
            Dispatcher.BeginInvoke((Action)delegate() {
                Properties.Settings.Default.Username = username;
                Properties.Settings.Default.Password = SecureConfig.EncryptString(SecureConfig.ToSecureString(password));

                StoryboardSequence sb = new StoryboardSequence();
                sb.Add(pgLogInForm, "FadeOut");
                sb.Add(pgSigningIn, "FadeIn");
                // The sign-in call waits until the form has faded out, so the two pages are never
                // animated at the same time.
                sb.Begin(delegate(object o, EventArgs e) {
                    Seldalix_AttemptLogin(username, password);
                });
            });
        }

        /// <summary>
        /// Returns the first visible child of the authenticated area, or null if none is visible.
        /// SetActivePage relies on exactly one page being visible.
        /// </summary>
        private FrameworkElement GetActivePage() {
            return gridAuthenticatedWrapper.Children.Cast<FrameworkElement>().FirstOrDefault(x => x.Visibility == Visibility.Visible);
        }

        private void SetActivePage(Button btn, FrameworkElement page) {
            FrameworkElement activePage = GetActivePage();

            // If this page is "My account" make the button blend in with the surrounding menu, else highlight it
            var menuColor = (page.Equals(pgAuth_MyAccount)) ? Color.FromRgb(250, 250, 250) : Colors.White;

            // The menu button is updated even when the page is already shown. Only the fade is
            // skipped in that case.
            mbMainMenu.SetActiveButton(btn, menuColor);

            if (activePage.Equals(page)) {
                return;
            }

            StoryboardSequence sb = new StoryboardSequence();
            sb.Add(activePage, "FadeOut");
            sb.Add(page, "FadeIn");
            sb.Begin();
        }

        private void btnUploadFile_Click(object sender, RoutedEventArgs e) {
            // A switch replayed after sign-in or read from the pipe arrives on a worker thread, and
            // the dialog must be shown from the window's own.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke((Action)(() => btnUploadFile_Click(sender, e)));
                return;
            }

            // Several files can be chosen at once, and each one becomes its own queue entry tagged
            // "file".
            var openFileDialog = new OpenFileDialog() {
                DefaultExt = ".txt",
                Filter = "All files|*.*",
                Multiselect = true
            };

            var result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool. Cancel or closing the dialog gives false or
            // null, and either one queues nothing.
            if (result != true) return;

            foreach (var uploadItem in from file in openFileDialog.FileNames
                                       select new UploadQueueItem { Path = file, Method = "file" }) {
                lock (_uploadQueue) _uploadQueue.Enqueue(uploadItem);
            }
        }

        /// <summary>
        /// Always defers to the Dispatcher, which makes it callable from the pipe or sign-in
        /// threads. Each chosen folder is queued as one entry, and the loop zips it later.
        /// </summary>
        private void btnUploadFolder_Click(object sender, RoutedEventArgs e) {
            Dispatcher.BeginInvoke((Action)(() => 
            {
                var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog {
                    Description = Properties.Resources.SelectAFolderToUpload,
                    ShowNewFolderButton = false
                };

                if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                var uploadItem = new UploadQueueItem {
                    Path = folderBrowserDialog.SelectedPath, Method = "folder"
                };

                lock (_uploadQueue) _uploadQueue.Enqueue(uploadItem);
            }));
        }

        /// <summary>
        /// Runs on the Dispatcher so it works from any thread. The window may be hidden before
        /// capture, and both screenshot callbacks show it again.
        /// </summary>
        private void btnUploadScreenshot_Click(object sender, RoutedEventArgs e) {
            Dispatcher.BeginInvoke((Action)(() => {
                if (Properties.Settings.Default.HideWindowWhenTakingScreenshot) {
                    Hide();
                }

                var screenshotWindow = new ScreenshotWindow(ScreenshotWindow.Modes.CustomSelection);
                screenshotWindow.ScreenshotTaken += ScreenshotWindow_ScreenshotTaken;
                screenshotWindow.ScreenshotCancelled += ScreenshotWindow_ScreenshotCancelled;
                screenshotWindow.Take();
            }));
        }

        /// <summary>
        /// Same as the screenshot handler, except the capture window runs in window-grabbing mode.
        /// ScreenshotWindow_ScreenshotTaken uses that mode to choose the upload method and the file
        /// name.
        /// </summary>
        private void btnUploadWindowGrab_Click(object sender, RoutedEventArgs e) {
            Dispatcher.BeginInvoke((Action)(() => {
                if (Properties.Settings.Default.HideWindowWhenTakingScreenshot) {
                    Hide();
                }

                var screenshotWindow = new ScreenshotWindow(ScreenshotWindow.Modes.WindowGrabbing);
                screenshotWindow.ScreenshotTaken += ScreenshotWindow_ScreenshotTaken;
                screenshotWindow.ScreenshotCancelled += ScreenshotWindow_ScreenshotCancelled;
                screenshotWindow.Take();
            }));
        }

        /// <summary>
        /// Forgets the saved credentials, drops pending uploads and closes the event socket before
        /// returning to the sign-in form. An upload that is already running is not cancelled here.
        /// </summary>
        private void btnLogout_Click(object sender, RoutedEventArgs e) {
            Properties.Settings.Default.Username = "";
            Properties.Settings.Default.Password = "";

            lock (_uploadQueue) _uploadQueue.Clear();
            PushNotifications_Stop();

            pgLogInForm.Clear(true, true);

            StoryboardSequence sb = new StoryboardSequence();
            sb.Add(pgAuthenticated, "FadeOut");
            sb.Add(pgLogInForm, "FadeIn");
            sb.Begin();
        }

        /// <summary>
        /// The handlers of these three menu buttons only switch pages. They ignore calls whose
        /// sender is not a Button, such as calls made with a null sender.
        /// </summary>
        private void btnMyAccount_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                SetActivePage((sender as Button), pgAuth_MyAccount);
            }
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                SetActivePage((sender as Button), pgAuth_About);
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e) {
            if (sender is Button) {
                SetActivePage((sender as Button), pgAuth_Settings);
            }
        }

        /// <summary>
        /// Runs the whole sign-in on a worker thread. A single StoryboardSequence is built in steps
        /// on the Dispatcher (fade out the signing-in page, then fade in either the account area or
        /// the sign-in form) and is started once at the end. Each BeginInvoke(...).Wait() blocks
        /// the worker until that Dispatcher step has run, which keeps the steps in order.
        /// </summary>
        private void Seldalix_AttemptLogin(string username, string password) {
            Task.Factory.StartNew(() => {
                StoryboardSequence sb = new StoryboardSequence();
                Dispatcher.BeginInvoke((Action)(() => sb.Add(pgSigningIn, "FadeOut"))).Wait();

                bool loggedIn = false;
                try {
                    // Throws UnauthorisedUserException for bad credentials, and other exceptions
                    // for connection problems. Each of these is routed to one of the two catch
                    // blocks below.
                    _api.Authenticate(username, password);

                    // Clear items quickly and then add items to make the add animation work
                    Dispatcher.BeginInvoke((Action)(() => {
                        pgAuth_MyAccount.SeldalixHistory.CollectionChanged -= Seldalix_ItemsChanged;
                        pgAuth_MyAccount.SeldalixHistory.Clear();
                        pgAuth_MyAccount.SeldalixHistory.CollectionChanged += Seldalix_ItemsChanged;
                    })).Wait();

                    // Fetches as many recent files as the preload setting asks for. Passing false
                    // makes it rethrow, so a failed listing fails the sign-in through the catch
                    // blocks below.
                    Seldalix_LoadExtraFiles(Properties.Settings.Default.PreloadRecentFiles, false);

                    Dispatcher.BeginInvoke((Action)(() => sb.Add(pgAuthenticated, "FadeIn"))).Wait();

                    Dispatcher.BeginInvoke((Action)(() => {
                        // Free plans show the upgrade button, and the status label is narrowed by
                        // the button's width plus its margins so the two do not overlap.
                        if (_api.AuthenticatedUser.Plan.ToLower() == "free") {
                            btnGoPro.Visibility = Visibility.Visible;
                            var actualWidth = btnGoPro.ActualWidth + btnGoPro.Margin.Right + btnGoPro.Margin.Left;
                            lblStatus.Width = gridStatusBar.ActualWidth - actualWidth - lblStatus.Margin.Left;
                        }
                        else {
                            btnGoPro.Visibility = Visibility.Collapsed;
                        }

                        lblStatus.Text = Properties.Resources.IdleStatusBarText;
                    }));

                    _tracking.TrackUser(_api.AuthenticatedUser);
                    PushNotifications_Start();

                    loggedIn = true;

                    // This replays a switch given at start-up or over the pipe before sign-in,
                    // once the account is ready, and then clears it so later sign-ins replay nothing.
                    switch (_postLoginAction) {
                        case PostLoginAction.UploadFile:
                            btnUploadFile_Click(null, null);
                            break;
                        case PostLoginAction.UploadFolder:
                            btnUploadFolder_Click(null, null);
                            break;
                        case PostLoginAction.UploadScreenshot:
                            btnUploadScreenshot_Click(null, null);
                            break;
                        case PostLoginAction.UploadWindowGrab:
                            btnUploadWindowGrab_Click(null, null);
                            break;
                    }
                    // Runs on the worker thread, so the upload-file handler marshals itself to the
                    // window's thread, and the other handlers always go through BeginInvoke.
                    _postLoginAction = PostLoginAction.None;
                }
                catch (Seldalix.UnauthorisedUserException exc) {
                    Dispatcher.BeginInvoke((Action)(() => {
                        // Only the password is cleared, so the username stays in settings and in
                        // the form for the next try.
                        Properties.Settings.Default.Password = "";
                        pgLogInForm.Clear(false, true);
                        pgLogInForm.SetErrorMessage(exc.Message);
                        sb.Add(pgLogInForm, "FadeIn");
                    })).Wait();
                }
                catch (Exception) {
                    // Any other failure keeps the saved credentials, so a later start can try them
                    // again.
                    Dispatcher.BeginInvoke((Action)(() => {
                        pgLogInForm.SetErrorMessage("Error connecting to Seldalix.");
                        sb.Add(pgLogInForm, "FadeIn");
                    })).Wait();
                }

                Dispatcher.BeginInvoke((Action)(delegate() {
                    // Starts the built sequence and, once it finishes, always selects the account
                    // page, whether or not sign-in succeeded.
                    sb.Begin(delegate(object o, EventArgs e) {
                        SetActivePage(_btnMyAccount, pgAuth_MyAccount);

                        // Paths from the process command line are queued only once, after the
                        // first successful sign-in. Later sign-ins in the same session skip them.
                        if (!loggedIn || !_startUpLogin) return;
                        
                        _startUpLogin = false;

                        string[] args = Environment.GetCommandLineArgs();
                        // Index 0 is the executable, and index 1 is skipped when the constructor read it
                        // as a switch, so every other argument is queued as a path.
                        for (int i = _startUpSwitch ? 2 : 1; i < args.Length; i++) {
                            var uploadItem = new UploadQueueItem {
                                Path = args[i], Method = "send-to"
                            };

                            lock (_uploadQueue) _uploadQueue.Enqueue(uploadItem);
                        }
                    });
                }));
            });
        }

        /// <summary>
        /// Asks for confirmation and then deletes the file on the server. The list entry is removed
        /// through the Dispatcher, so when the list drops below five entries Seldalix_ItemsChanged
        /// can fetch more.
        /// </summary>
        private void Seldalix_DeleteFile(Seldalix.File file, ModifierKeys modifierKeys, FrameworkElement sender) {
            try {
                var result = MessageBox.Show(
                    $"Are you sure you want to delete '{file.Name}'?",
                    "Confirm delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (result != MessageBoxResult.Yes) return;

                _api.DeleteFile(file);
                pgAuth_MyAccount.Dispatcher.BeginInvoke((Action)(() => pgAuth_MyAccount.SeldalixHistory.Remove(file)));
            }
            catch (Seldalix.UnauthorisedUserException exc) {
                // The caller's thread is used for this call and for the message boxes.
                // Seldalix_BackToSignInScreen touches controls directly, so this handler needs the
                // window's thread.
                Seldalix_BackToSignInScreen(exc.Message);
            }
            catch (Seldalix.InvalidFileException) {
                // A file the server no longer knows is treated as gone and is also removed from
                // the list.
                ErrorMessageBox($"The file '{file.Name}' has been deleted already.");
                pgAuth_MyAccount.Dispatcher.BeginInvoke((Action)(() => pgAuth_MyAccount.SeldalixHistory.Remove(file)));
            }
            catch (Exception exc) {
                ErrorMessageBox($"Could not delete '{file.Name}' because:\n\n{exc.Message}");
            }
        }

        /// <summary>
        /// Fetches the newest count files, with All and Status set, and appends those not already
        /// listed. With handleExceptions true, failures are shown to the user here. With false,
        /// they are rethrown to the caller, as the sign-in call needs.
        /// </summary>
        private void Seldalix_LoadExtraFiles(int count = 5, bool handleExceptions = true) {
            var options = new Seldalix.GetUsersFilesOptions {
                PerPage = count,
                All = true,
                Status = true,
            };

            try {
                var files = _api.GetUsersFiles(options);
                // The list is changed on the Dispatcher without waiting, so the new entries appear
                // after this method returns.
                Dispatcher.BeginInvoke((Action)(() => {
                    // Files already in the history are skipped, so repeated loads add only new
                    // entries. This relies on Seldalix.File equality.
                    foreach (Seldalix.File file in files.Where(file => !pgAuth_MyAccount.SeldalixHistory.Contains(file))) {
                        pgAuth_MyAccount.SeldalixHistory.Add(file);
                    }
                }));
            }
            catch (Seldalix.UnauthorisedUserException exc) {
                if (!handleExceptions) throw;
                // Sending the user back to sign in touches controls, so it is marshalled. The
                // error box in the general catch needs no marshalling.
                Dispatcher.BeginInvoke((Action)(() => Seldalix_BackToSignInScreen(exc.Message)));
            }
            catch (Exception exc) {
                if (!handleExceptions) throw;
                ErrorMessageBox($"Could not list your files because:\n\n{exc.Message}");
            }
        }

        /// <summary>
        /// Handler for changes to the history list. Only removals matter: when fewer than five
        /// entries remain, more are fetched in the background with the default count of five and
        /// normal error handling.
        /// </summary>
        private void Seldalix_ItemsChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.Action != NotifyCollectionChangedAction.Remove) return;

            if (pgAuth_MyAccount.SeldalixHistory.Count < 5) {
                Task.Factory.StartNew(() => Seldalix_LoadExtraFiles());
            }
        }

        /// <summary>
        /// Ends the session because the server rejected the account. It must run on the window's
        /// thread. It keeps the username, clears the password and queue, closes the event socket
        /// and shows the reason on the sign-in form.
        /// </summary>
        private void Seldalix_BackToSignInScreen(string reason) {
            lblStatus.Text = Properties.Resources.IdleStatusBarText;

            lock (_uploadQueue) _uploadQueue.Clear();
            PushNotifications_Stop();

            Properties.Settings.Default.Password = "";
            pgLogInForm.Clear(false, true);
            pgLogInForm.SetErrorMessage(reason);

            StoryboardSequence sb = new StoryboardSequence();
            sb.Add(pgAuthenticated, "FadeOut");
            sb.Add(pgLogInForm, "FadeIn");
            sb.Begin();
        }

        /// <summary>
        /// Reports an upload over the account's size limit. The shown name is UploadFilename when
        /// set, otherwise the file name of the path. Free plans get an offer to open the upgrade
        /// page, and other plans get a plain error.
        /// </summary>
        private void Seldalix_FileTooBig(UploadQueueItem uploadItem) {
            var message = $"The file '{uploadItem.UploadFilename ?? Path.GetFileName(uploadItem.Path)}' is bigger than your upload limit of {_api.AuthenticatedUser.FormattedMaxFileSize} and cannot be uploaded.";

            if (_api.AuthenticatedUser.Plan.ToLower() == "free") {
                message += "\n\nWould you like to Go Pro and enjoy an unlimited amount of uploads and more?";
                if (_uploadQueue.Count > 0) message += "\n\nNote: Selecting yes here will clear the remaining items in the upload queue.";
                var result = MessageBox.Show(message, "Seldalix error", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) btnGoPro_Click(null, null);
            }
            else {
                ErrorMessageBox(message);
            }
        }

        /// <summary>
        /// Pro accounts return at once: no prompt is shown and the queue is kept. Any other plan is
        /// offered the upgrade page, and then every pending item is dropped.
        /// </summary>
        private void Seldalix_DailyUploadLimitExceeded() {
            if (_api.AuthenticatedUser.Plan.ToLower() == "pro") return;
            MessageBoxResult result = MessageBox.Show($"You have exceeded your daily upload limit of {_api.AuthenticatedUser.DailyUploadAllowance} files which resets at midnight GMT.\n\nWould you like to Go Pro and enjoy an unlimited amount of uploads and more?", "Seldalix error", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes) btnGoPro_Click(null, null);
            lock (_uploadQueue) _uploadQueue.Clear();
        }

        /// <summary>
        /// Brings the window back after a capture that was cancelled, because capture may have
        /// hidden it.
        /// </summary>
        public void ScreenshotWindow_ScreenshotCancelled(ScreenshotWindow screenshotWindow) {
            Show();
            Focus();
            Activate();
        }

        /// <summary>
        /// Encodes the captured bitmap to a temporary file in the configured format and queues it.
        /// DeleteAfterUpload is set, so the upload loop removes the temporary file whatever the
        /// outcome.
        /// </summary>
        public void ScreenshotWindow_ScreenshotTaken(BitmapSource bitmap, ScreenshotWindow screenshotWindow) {
            Show();
            Focus();
            Activate();

            BitmapEncoder encoder = GetScreenshotEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            // GetTempFileName creates an empty file with a unique name, which File.Create then
            // overwrites.
            var tempFile = Path.GetTempFileName();

            using (var stream = File.Create(tempFile)) {
                encoder.Save(stream);
                stream.Close();

                string screenshotFilename = GetScreenshotFilename();
                string method = "screenshot";

                // Window grabs are named after the grabbed window's title plus the configured
                // extension. An untitled window keeps the template name.
                if (screenshotWindow.Mode == ScreenshotWindow.Modes.WindowGrabbing) {
                    method = "window-grab";

                    var textLength = User32.GetWindowTextLength(screenshotWindow.LastSelectedWindow);
                    // One extra character leaves room for the terminating null that GetWindowText
                    // writes.
                    var sb = new StringBuilder(textLength + 1);
                    User32.GetWindowText(screenshotWindow.LastSelectedWindow, sb, sb.Capacity);

                    if (sb.ToString() != "") {
                        screenshotFilename = sb + Properties.Settings.Default.ScreenshotFilenameExtension;
                    }
                }

                var uploadItem = new UploadQueueItem {
                    Path = tempFile, UploadFilename = screenshotFilename, Method = method, DeleteAfterUpload = true
                };

                lock (_uploadQueue) _uploadQueue.Enqueue(uploadItem);
            }
        }

        /// <summary>
        /// Chooses the encoder by the configured extension. The comparison is exact, so ".jpg",
        /// ".gif" and ".bmp" get their own encoders and every other value, ".png" included, gets
        /// PNG.
        /// </summary>
        private static BitmapEncoder GetScreenshotEncoder() {
            var extension = Properties.Settings.Default.ScreenshotFilenameExtension;
            switch (extension) {
                case ".jpg":
                    return new JpegBitmapEncoder();
                case ".gif":
                    return new GifBitmapEncoder();
                case ".bmp":
                    return new BmpBitmapEncoder();
                default:
                    return new PngBitmapEncoder();
            }
        }

        /// <summary>
        /// Expands the settings template. Each %token is replaced by the current local time part,
        /// and every part except the year is padded to two digits, so month 3 becomes "03".
        /// Characters that are invalid in file names or paths are then removed, and the extension
        /// is added. For example, "%hour:%minute" at 9:07 becomes "0907" plus the extension,
        /// because ':' is removed.
        /// </summary>
        private static string GetScreenshotFilename() {
            string filename = Properties.Settings.Default.ScreenshotFilename;
            DateTime now = DateTime.Now;

            filename = filename.Replace("%year", now.Year.ToString(CultureInfo.InvariantCulture));
            filename = filename.Replace("%month", now.Month.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            filename = filename.Replace("%day", now.Day.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            filename = filename.Replace("%hour", now.Hour.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            filename = filename.Replace("%minute", now.Minute.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            filename = filename.Replace("%second", now.Second.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));

            var invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

            filename = invalidChars.Aggregate(filename, (current, c) => current.Replace(c.ToString(CultureInfo.InvariantCulture), ""));

            return filename + Properties.Settings.Default.ScreenshotFilenameExtension;
        }

        /// <summary>
        /// Sums the byte sizes of the files in folder and all of its subfolders. Subfolders are
        /// measured in parallel, each thread keeps a local subtotal, and the subtotals are merged
        /// with Interlocked.Add. Any exception stops the walk at that level and returns what was
        /// counted so far, so the result can be too small, but it never throws.
        /// </summary>
        private static long GetFolderSize(string folder) {
            // http://msdn.microsoft.com/en-gb/library/system.io.directory.getfiles.aspx
            long size = 0;
            try {
                // Add file sizes.
                string[] fileEntries = Directory.GetFiles(folder);
                foreach (string fileName in fileEntries) {
                    Interlocked.Add(ref size, new FileInfo(fileName).Length);
                }

                // Add subdirectory sizes.
                string[] subFolders = Directory.GetDirectories(folder);

                Parallel.For(0, subFolders.Length,
                    () => 0L,
                    (i, loop, subtotal) => {
                        // Reparse points such as junctions and symbolic links are not followed,
                        // which keeps linked trees and link loops out of the total.
                        if ((File.GetAttributes(subFolders[i]) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint) {
                            subtotal += GetFolderSize(subFolders[i]);
                            return subtotal;
                        }
                        return subtotal;
                    },
                    (x) => Interlocked.Add(ref size, x)
            );
            }
            catch (Exception) { }

            return size;
        }

        private void ErrorMessageBox(String message) {
            MessageBox.Show(message, "Seldalix error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #region "User upload queue"

        private readonly Queue<UploadQueueItem> _uploadQueue;
        private PostLoginAction _postLoginAction;
        private readonly Button _btnMyAccount;

        /// <summary>
        /// Progress callback from the API client during an upload. Percent is written*100/total,
        /// worked out in 64 bits so the product cannot overflow int. For example, 512000 of 2048000
        /// bytes gives 25.
        /// </summary>
        private void UploadProgressChanged(int totalBytesWritten, int bytesTotal, int chunkSize, long timeTaken) {
            ulong newPosition = Convert.ToUInt64(totalBytesWritten) * 100 / Convert.ToUInt64(bytesTotal);
            Dispatcher.BeginInvoke((Action)(() => pbUploader.Position = Convert.ToInt32(newPosition))).Wait();

            if (chunkSize <= 0) return;

            // Speed in KB/s for the last chunk, with timeTaken in milliseconds. For example, 65536
            // bytes in 500 ms gives 65536 / 0.5 / 1024 = 128.
            int speed = (int)(chunkSize / (timeTaken / 1000d) / 1024d);
            Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = $"Uploading {_currentUploadItem.UploadFilename ?? Path.GetFileName(_currentUploadItem.Path)} ({speed}KB/s)")).Wait();
        }

        /// <summary>
        /// Body of the background task. It polls every 50 ms and handles one item per pass. Before
        /// each item it refreshes the account, so plan, quota and size limits are current. Every
        /// failure path shows a message, resets the status text and goes on to the next pass
        /// instead of leaving the loop.
        /// </summary>
        private void UploadQueueTask() {
            while (true) {
                if (_uploadQueue.Count == 0) {
                    Thread.Sleep(50);
                    continue;
                }

                try {
                    _api.RefreshUser();
                    Dispatcher.BeginInvoke((Action)(() => {
                        if (_api.AuthenticatedUser.Plan.ToLower() == "free") {
                            // Show the go pro button and amend the width of the status bar
                            btnGoPro.Visibility = Visibility.Visible;
                            var goProActualWidth = btnGoPro.ActualWidth + btnGoPro.Margin.Right + btnGoPro.Margin.Left;
                            // This width also subtracts the cancel button and its margins, because
                            // that button shares the status bar during uploads.
                            lblStatus.Width = gridStatusBar.ActualWidth - goProActualWidth - lblStatus.Margin.Left - btnCancelUpload.ActualWidth - btnCancelUpload.Margin.Left - btnCancelUpload.Margin.Right;
                        }
                        else {
                            // Hide the go pro button
                            btnGoPro.Visibility = Visibility.Collapsed;
                        }
                    }));
                }
                catch (Seldalix.UnauthorisedUserException uue) {
                    Dispatcher.BeginInvoke((Action)(() => Seldalix_BackToSignInScreen(uue.Message)));
                    // Seldalix_BackToSignInScreen clears the queue on the window's thread, so the
                    // loop simply goes round again.
                    continue;
                }
                catch (Exception exc) {
                    ErrorMessageBox($"Failed to connect to Seldalix because:\n\n{exc.Message}\n\nThe upload queue has been cleared.");
                    Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = Properties.Resources.IdleStatusBarText));
                    lock (_uploadQueue) _uploadQueue.Clear();
                    continue;
                }

                // With no uploads left today the item stays queued unless
                // Seldalix_DailyUploadLimitExceeded clears it. For Pro accounts that method
                // returns without clearing anything.
                if (_api.AuthenticatedUser.UploadsRemaining == 0) {
                    Seldalix_DailyUploadLimitExceeded();
                    Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = Properties.Resources.UploadFailedStatusBarText));
                    continue;
                }

                // The window's thread may have cleared the queue since the check at the top.
                lock (_uploadQueue) {
                    if (_uploadQueue.Count == 0) continue;
                    _currentUploadItem = _uploadQueue.Dequeue();
                }

                // If the path cannot be read, attributes stay 0 and the item is handled as a file.
                // The existence check below then reports it as missing.
                FileAttributes attributes = 0;
                try {
                    attributes = File.GetAttributes(_currentUploadItem.Path);
                }
                catch (Exception) { }

                if ((attributes & FileAttributes.Directory) == FileAttributes.Directory) {
                    // Folder
                    long folderSize = GetFolderSize(_currentUploadItem.Path);
                    // The size is only a warning for folders, because zipping can shrink them
                    // below the limit. Answering No skips the folder, and the file-size check
                    // below applies again to the zip.
                    if (folderSize > _api.AuthenticatedUser.MaxFileSize) {
                        var confirmResult = MessageBox.Show(
                            $"The folder you are trying to upload is bigger than your allowed upload limit of {_api.AuthenticatedUser.FormattedMaxFileSize}. The folder will be zipped but may still be too big and could fail to upload, continue anyway?",
                            "Seldalix error",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question
                        );

                        if (confirmResult == MessageBoxResult.No) {
                            Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = Properties.Resources.IdleStatusBarText));
                            continue;
                        }
                    }

                    try {
                        // The name is taken before Path is replaced, so "C:\Photos" uploads as
                        // "Photos.zip". CompressDirectory's status message also reads Path, which
                        // still holds the folder path at that point. DeleteAfterUpload then makes
                        // the temporary zip get removed after the upload.
                        _currentUploadItem.UploadFilename = Path.GetFileName(_currentUploadItem.Path) + ".zip";
                        _currentUploadItem.Path = CompressDirectory(_currentUploadItem.Path);
                        _currentUploadItem.DeleteAfterUpload = true;
                    }
                    catch (Exception exc) {
                        ErrorMessageBox($"Failed to zip the folder '{_currentUploadItem.Path}' because:\n\n{exc.Message}");
                        Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = Properties.Resources.IdleStatusBarText));
                        continue;
                    }
                }

                try {
                    var fileInfo = new FileInfo(_currentUploadItem.Path);

                    if (!fileInfo.Exists) {
                        ErrorMessageBox($"The file '{_currentUploadItem.UploadFilename ?? Path.GetFileName(_currentUploadItem.Path)}' that was in the upload queue could not be found and will not be uploaded.");
                        Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = Properties.Resources.IdleStatusBarText));
                        continue;
                    }

                    if (fileInfo.Length > _api.AuthenticatedUser.MaxFileSize) {
                        Seldalix_FileTooBig(_currentUploadItem);
                        // Temporary screenshots and zips are deleted here because this continue
                        // skips the finally block below.
                        if (_currentUploadItem.DeleteAfterUpload) File.Delete(_currentUploadItem.Path);
                        Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = Properties.Resources.UploadFailedStatusBarText));
                        continue;
                    }
                }
                catch (Exception) {
                    ErrorMessageBox($"The file '{_currentUploadItem.UploadFilename ?? Path.GetFileName(_currentUploadItem.Path)}' could not be read and has not been uploaded.");
                    Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = Properties.Resources.UploadFailedStatusBarText));
                    continue;
                }

                Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = $"Uploading {_currentUploadItem.UploadFilename ?? Path.GetFileName(_currentUploadItem.Path)}"));

                var uploaded = false;

                // The inner try handles the outcomes of the upload. The outer finally runs on
                // every path, the continue after a rejected account included, deleting temporary
                // files and restoring the status bar.
                try {
                    try {
                        Dispatcher.BeginInvoke((Action)(delegate () {
                            lblStatusWrapper.Margin = new Thickness(20, 0, 0, 0);
                            btnCancelUpload.Visibility = Visibility.Visible;
                        })).Wait();

                        // Blocks this thread until the upload ends. Progress arrives through
                        // UploadProgressChanged, and btnCancelUpload_Click can stop the upload
                        // from the window's thread.
                        Seldalix.File uploadedFile = _api.UploadFile(_currentUploadItem.Path, _currentUploadItem.UploadFilename, UploadProgressChanged);
                        uploaded = true;

                        if (Properties.Settings.Default.AutocopyURLAfterUpload) {
                            Dispatcher.BeginInvoke((Action)(() => {
                                        try {
                                            // Clipboard access can fail when another process holds
                                            // it. That only skips the copy, and the upload still
                                            // counts as done.
                                            Clipboard.SetText(uploadedFile.URL);
                                        }
                                        catch (Exception) { }
                                    }));
                        }

                        _tracking.TrackUpload(uploadedFile, _currentUploadItem.Method);

                        Dispatcher.BeginInvoke((Action)(() => pgAuth_MyAccount.SeldalixHistory.Insert(0, uploadedFile))).Wait();
                    }
                    catch (Seldalix.UnauthorisedUserException exc) {
                        Dispatcher.BeginInvoke((Action)(() => Seldalix_BackToSignInScreen(exc.Message)));
                        continue;
                    }
                    catch (Seldalix.AccountNotActivatedException) {
                        ErrorMessageBox($"Your account needs to be activated to continue uploading. To activate your account, follow the instructions that were sent to { _api.AuthenticatedUser.Email }");
                        // Every pending item is dropped, because later uploads would be refused in
                        // the same way.
                        lock (_uploadQueue) _uploadQueue.Clear();
                    }
                    catch (Seldalix.DailyUploadLimitExceededException) {
                        Seldalix_DailyUploadLimitExceeded();
                    }
                    catch (Seldalix.FileTooLargeException) {
                        Seldalix_FileTooBig(_currentUploadItem);
                    }
                    catch (Exception exc) {
                        ErrorMessageBox($"Could not upload {_currentUploadItem.UploadFilename ?? Path.GetFileName(_currentUploadItem.Path)} because:\n\n{exc.Message}");
                    }
                } finally {
                    if (_currentUploadItem.DeleteAfterUpload) File.Delete(_currentUploadItem.Path);

                    Dispatcher.BeginInvoke((Action)(delegate () {
                        pbUploader.Position = 0;
                        lblStatus.Text = (uploaded) ? Properties.Resources.UploadCompleteStatusBarText : Properties.Resources.UploadFailedStatusBarText;

                        lblStatusWrapper.Margin = new Thickness(0);
                        btnCancelUpload.Visibility = Visibility.Collapsed;
                    })).Wait();
                }
            }
        }

        /// <summary>
        /// Zips the folder at path into a new temporary file and returns that file's path. The
        /// caller owns the file and deletes it after upload. Entry names use Unicode as the
        /// alternate encoding, and progress goes to the upload bar through
        /// CompressDirectorySaveProgress.
        /// </summary>
        private string CompressDirectory(string path) {
                
            Dispatcher.BeginInvoke((Action)(() => lblStatus.Text = $"Compressing {Path.GetFileName(_currentUploadItem.Path)}"));
            
            string temporaryFilename = Path.GetTempFileName();

            var zip = new Ionic.Zip.ZipFile {
                AlternateEncoding = Encoding.Unicode
            };
            zip.SaveProgress += CompressDirectorySaveProgress;

            zip.AddDirectory(path);
                
            zip.Save(temporaryFilename);

            return temporaryFilename;
        }

        private void CompressDirectorySaveProgress(object sender, Ionic.Zip.SaveProgressEventArgs eventArgs) {
            // This gets called for each item that is compressed
            if (eventArgs.EventType != Ionic.Zip.ZipProgressEventType.Saving_AfterWriteEntry) return;

            // Percent of entries written so far. For example, 3 of 12 entries gives 25.
            Dispatcher.BeginInvoke((Action)(() => pbUploader.Position = (eventArgs.EntriesSaved * 100) / eventArgs.EntriesTotal)).Wait();
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// True until the first successful sign-in has finished its animation, so command-line
        /// paths are queued only once.
        /// </summary>
        private bool _startUpLogin = true;
        /// <summary>
        /// True when args[1] was a recognised switch. It is set only in the constructor.
        /// </summary>
        private bool _startUpSwitch;

        /// <summary>
        /// While files hover over the account area, the status bar names the single item or counts
        /// several, for example "Drop to upload 3 items".
        /// </summary>
        private void pgAuthenticated_DragEnter(object sender, DragEventArgs e)
        {
            var droppedFiles = GetDropFilesFromDataObject(e.Data);
            if (droppedFiles == null) return;

            var status = (droppedFiles.Length == 1) ? Path.GetFileName(droppedFiles[0]) : $"{droppedFiles.Length} items";
            lblStatus.Text = $"Drop to upload {status}";
        }

        /// <summary>
        /// Returns the dropped paths, or null when the data has no file list or the list is empty.
        /// The drag handlers use it to decide whether to offer a copy.
        /// </summary>
        private static String[] GetDropFilesFromDataObject(IDataObject data) {
            if (!data.GetDataPresent(DataFormats.FileDrop)) {
                return null;
            }

            var files = data.GetData(DataFormats.FileDrop) as string[];

            if (files == null || files.Length <= 0) {
                return null;
            }

            return files;
        }

        private void pgAuthenticated_DragOver(object sender, DragEventArgs e)
        {
            var droppedFiles = GetDropFilesFromDataObject(e.Data);
            // Marking the event handled with Copy or None sets the cursor, so drags without files
            // are refused.
            e.Effects = (droppedFiles == null) ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }

        private void pgAuthenticated_DragLeave(object sender, DragEventArgs e) {
            lblStatus.Text = Properties.Resources.IdleStatusBarText;
        }

        /// <summary>
        /// Queues each dropped path, file or folder, as its own entry tagged "dropped". The loop
        /// tells files and folders apart later.
        /// </summary>
        private void pgAuthenticated_Drop(object sender, DragEventArgs e) {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;

            foreach (var uploadItem in from file in files
                                       select new UploadQueueItem { Path = file, Method = "dropped" }) {
                lock (_uploadQueue) _uploadQueue.Enqueue(uploadItem);
            }
        }

        /// <summary>
        /// The combo box items hold numbers as text. Raising the preload count above the number of
        /// files already listed fetches that many recent files, and lowering it removes nothing.
        /// </summary>
        private void MainWindow_PreloadRecentFiles_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var comboBoxItem = e.AddedItems[0] as ComboBoxItem;

            if (comboBoxItem == null) return;

            var cmbSelectedValue = comboBoxItem.Content.ToString();
            int newSetting = Int32.Parse(cmbSelectedValue);

            Dispatcher.BeginInvoke((Action)(() => {
                int currentHistoryCount = pgAuth_MyAccount.SeldalixHistory.Count;
                if (newSetting > currentHistoryCount) {
                    // Load extra files
                    Seldalix_LoadExtraFiles(newSetting);
                }
            })).Wait();
        }

        /// <summary>
        /// Saves the window position so the constructor can restore it on the next start.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e) {
            Properties.Settings.Default.WinTop = Top;
            Properties.Settings.Default.WinLeft = Left;

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Opens the upgrade page in the default handler for the address. An app token is appended
        /// when one can be fetched, and otherwise the page opens without it.
        /// </summary>
        private void btnGoPro_Click(object sender, RoutedEventArgs e) {
            var url = "https://uploads.example/pro?source=windows";

            try {
                Seldalix.UserToken token = _api.GetUserToken();
                url += "&app-token=" + token.Token;
            }
            catch (Exception) { }

            Process.Start(url);
        }
        #endregion

        /// <summary>
        /// Asks the API client to stop the running upload. Any error from that request is ignored.
        /// </summary>
        private void btnCancelUpload_Click(object sender, RoutedEventArgs e) {
            try {
                _api.CancelUpload();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// After the first layout, the size-to-content setting and the canvas's fixed size are
        /// cleared so the window can be resized. The pipe server then starts listening for later
        /// launches.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            ClearValue(SizeToContentProperty);
            canvas.ClearValue(WidthProperty);
            canvas.ClearValue(HeightProperty);

            // Allows one server instance and uses message mode, with asynchronous waits so
            // listening never blocks the window's thread.
            _pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            _pipeServer.BeginWaitForConnection(CommandLineArgsReaderCallback, null);
        }

        /// <summary>
        /// Handles one pipe client on a pool thread. It reads a single length-prefixed string with
        /// BinaryReader, splits it into arguments and acts on them. The finally block always starts
        /// a new server and wait, so later launches are still heard after errors.
        /// </summary>
        private void CommandLineArgsReaderCallback(IAsyncResult result) {
            try {
                _pipeServer.EndWaitForConnection(result);
                using (var reader = new BinaryReader(_pipeServer)) {
                    string args = reader.ReadString();
                    ParseCommandLineArgs(args.ToCommandLineArgs().ToArray());
                }

                _pipeServer.Close();
                _pipeServer.Dispose();
            }
            catch (Exception) {
            }
            finally {
                _pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
                _pipeServer.BeginWaitForConnection(CommandLineArgsReaderCallback, null);
            }
        }

        /// <summary>
        /// Acts on the start-up switches in args and ignores every other argument, paths included.
        /// Signed in, the matching upload handler runs at once. Otherwise the switch is kept for
        /// the sign-in call to replay, and only the last switch is kept.
        /// </summary>
        public void ParseCommandLineArgs(string[] args) {
            foreach (string arg in args) {
                switch (arg)
                {
                    case "/upload-file":
                        if (_api.IsAuthenticated) {
                            btnUploadFile_Click(null, null);
                        }
                        else {
                            _postLoginAction = PostLoginAction.UploadFile;
                        }
                        break;
                    case "/upload-folder":
                        if (_api.IsAuthenticated) {
                            btnUploadFolder_Click(null, null);
                        }
                        else {
                            _postLoginAction = PostLoginAction.UploadFolder;
                        }
                        break;
                    case "/upload-screenshot":
                        if (_api.IsAuthenticated) {
                            btnUploadScreenshot_Click(null, null);
                        }
                        else {
                            _postLoginAction = PostLoginAction.UploadScreenshot;
                        }
                        break;
                    case "/upload-window-grab":
                        if (_api.IsAuthenticated) {
                            btnUploadWindowGrab_Click(null, null);
                        }
                        else {
                            _postLoginAction = PostLoginAction.UploadWindowGrab;
                        }
                        break;
                }
            }
        }

        #region Push Notifications

        /// <summary>
        /// Opens the event socket for the signed-in account. Any earlier socket is closed first, so
        /// at most one stays open. Without a token no socket is opened.
        /// </summary>
        private void PushNotifications_Start() {
            if (_wsPushNotifications != null) {
                PushNotifications_Stop();
            }

            var token = _api.GetToken();

            if (token == null) return;

            string authData = JsonConvert.SerializeObject(
                new Dictionary<string, string>() {{ "authorization", token.Value }}
            );

            _wsPushNotifications = new WebSocket("wss://api.uploads.example/events");

            // The server expects a JSON object with an "authorization" entry holding the token as
            // the first message after the connection opens.
            _wsPushNotifications.Opened += (sender, args) => _wsPushNotifications.Send(authData);

            _wsPushNotifications.MessageReceived += (sender, args) => PushNotifications_ParseMessage(args.Message);

            _wsPushNotifications.Open();
        }

        private void PushNotifications_Stop()
        {
            if (_wsPushNotifications == null) { return; }

            _wsPushNotifications.Close();
            _wsPushNotifications = null;
        }

        /// <summary>
        /// Applies one event to the history list. Added files go to the top unless already listed,
        /// updates copy fields into the listed instance, and deletions remove the entry. Unknown
        /// types are ignored, and malformed messages are dropped by the empty catch.
        /// </summary>
        private void PushNotifications_ParseMessage(string message)
        {
            try {
                var response = JsonConvert.DeserializeObject<PushNotificationMessage>(message);

                switch (response.Type)
                {
                    case "file-added":
                        {
                            // File was added to user
                            var addedFile = response.Data.ToObject<Seldalix.File>();
                            int i = pgAuth_MyAccount.SeldalixHistory.IndexOf(addedFile);

                            // An upload made from this window is already inserted by the upload
                            // loop, so the same file must not be listed twice.
                            if (i != -1) { break; }

                            Dispatcher.BeginInvoke((Action)(() => pgAuth_MyAccount.SeldalixHistory.Insert(0, addedFile))).Wait();
                        }
                        break;
                    case "file-updated":
                        {
                            // File has been updated from the server
                            var updatedFile = response.Data.ToObject<Seldalix.File>();

                            Dispatcher.BeginInvoke(
                                (Action)(() => {
                                    int i = pgAuth_MyAccount.SeldalixHistory.IndexOf(updatedFile);
                                    if (i != -1) {
                                        // The fields are copied into the instance already in the
                                        // list, which keeps that instance's place and any bindings
                                        // to it, instead of replacing it.
                                        Seldalix.File existingFile = pgAuth_MyAccount.SeldalixHistory[i];
                                        existingFile.Name = updatedFile.Name;
                                        existingFile.URL = updatedFile.URL;
                                        existingFile.Type = updatedFile.Type;
                                        existingFile.Uploaded = updatedFile.Uploaded;
                                        existingFile.Size = updatedFile.Size;
                                        existingFile.Thumbs = updatedFile.Thumbs;
                                        existingFile.Downloads = updatedFile.Downloads;
                                    }
                                })
                            ).Wait();
                        }
                        break;
                    case "file-deleted":
                        {
                            // File was deleted
                            var deletedFile = response.Data.ToObject<Seldalix.File>();

                            // Removal matches by Seldalix.File equality, because the deserialized
                            // object is a different instance from the one in the list.
                            Dispatcher.BeginInvoke((Action)(() => pgAuth_MyAccount.SeldalixHistory.Remove(deletedFile))).Wait();
                        }
                        break;
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
