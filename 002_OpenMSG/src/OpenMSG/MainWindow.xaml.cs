/*
 * Runs the main window of a .msg email viewer. The constructor applies admin policy and user
 * settings to the UI, creates a temporary folder for this window, and starts asynchronous
 * initialisation. That initialisation sets up WebView2 with a virtual host over the temp folder,
 * then opens a file named on the command line or shows the file-picker layout. ExtractMSG checks
 * the file, has the parser client write the body and attachments into the temp folder, fills the
 * header fields and attachment buttons, and loads the sanitised HTML. The loaded email, its
 * attachment lists and the shown HTML are kept in fields for the save, print and browser-view
 * handlers. Every dialog passes through one semaphore so that only one is open at a time.
 */
using BugSplatDotNetStandard;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using OpenMSG.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mime;
using OpenMSG.Core.ParserIpc;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Services;
using Windows.Services.Store;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace OpenMSG
{
    public sealed partial class MainWindow : Window
    {
        
        /// <summary>
        /// Returns the window's DPI. ResizeWindow divides it by 96, the 100 % baseline, to turn
        /// configured sizes into physical pixels.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
        /// <summary>
        /// Read from the package identity once, when the class is first used. VersionText joins its
        /// Major, Minor, Build and Revision parts with dots.
        /// </summary>
        public static PackageVersion version = Package.Current.Id.Version;
        internal static string VersionText => $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        // Telemetry instance for the application
        private readonly ITelemetryService _telemetry;
        /// <summary>
        /// These are injected by the constructor and kept for the window's lifetime. _config
        /// supplies admin policy flags and limits. _userSettings stores per-user values such as the
        /// theme, the banner dismissal, the usage count and the rating-prompt state.
        /// </summary>
        private readonly IErrorReporter _errorReporter;
        private readonly IAuditService _audit;
        private readonly IAppConfig _config;
        private readonly OpenMSG.Helpers.ParserClient _parserClient;
        private readonly IEmailPrintService _printService;
        private readonly LocalSettingsConfigSource _userSettings;
        /// <summary>
        /// Has an initial count of one, so only one ContentDialog is shown at a time.
        /// ShowDialogInternalAsync takes and releases it around each dialog.
        /// ShowProgressDialogAsync holds it until DismissProgressDialog releases it.
        /// </summary>
        private readonly SemaphoreSlim _dialogSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Stored in a progress dialog's Tag. The flag lets DismissProgressDialog's Hide get past
        /// the Closing handler, which otherwise cancels closes. It also makes a second dismissal do
        /// nothing.
        /// </summary>
        private sealed class DialogProgressState
        {
            public bool ClosingFromCode;
        }

        /// <summary>
        /// Holds the full command line, with the executable path at index 0. A second element
        /// therefore means a file path was passed, which InitializeMainWindowAsync opens and the
        /// launch telemetry and audit record.
        /// </summary>
        private string[] cmdArgs;

        /// <summary>
        /// This window's working folder. The constructor creates it, InitializeWebViewAsync maps it
        /// to the msg-assets.local virtual host, and the parser writes its output into it. Print
        /// output and large bodies are staged here, and ClearTempPath deletes it when the window
        /// closes.
        /// </summary>
        private string tempPath;
        /// <summary>
        /// Holds the HTML currently shown in the viewer. ShowExternalContent_Click replaces it with
        /// the external version. The full-browser viewer and the print path read it.
        /// </summary>
        private string _sanitisedHtmlBody = "";
        // Paths of successfully extracted regular attachments — used by SaveAll.
        private List<string> _currentAttachmentPaths = [];
        // Full attachment manifests for the currently loaded email.
        // Includes blocked entries, used by the print path.
        private List<AttachmentManifest> _currentAttachments = [];
        // Path of the externalised sanitised HTML (loaded on demand when the user
        // clicks "Show External Content"). Null when no external content was blocked.
        private string? _bodyExternalHtmlPath;
        // The parsed MSG envelope (body paths + attachment manifests), retained so the
        // print path can regenerate a printable document without re-extracting.
        private EmailManifest? _currentEmail;
        // Set once the user has chosen to show the external content, so the
        // print document matches what is on screen.
        private bool _externalContentShown;
        /// <summary>
        /// The fields must be assigned before InitializeComponent and the config-driven UI setup
        /// below, because both the constructor body and the handlers it wires read them.
        /// Initialisation that needs WebView2 continues asynchronously in StartInitialization.
        /// </summary>
        internal MainWindow(ITelemetryService telemetryService, IErrorReporter errorReporter, IAuditService auditService, IAppConfig appConfig, Helpers.ParserClient parserClient, IEmailPrintService printService, LocalSettingsConfigSource userSettings, TimeSpan? daysUntilExpiration)
        {
            _telemetry = telemetryService;
            _errorReporter = errorReporter;
            _audit = auditService;
            _config = appConfig;
            _parserClient = parserClient;
            _printService = printService;
            _userSettings = userSettings;

            InitializeComponent();

            // Gives the whole days left, rounded up and at least one. For example, 2.3 days
            // becomes 3 days, and a null or already-passed expiry becomes 1 day, which selects the
            // singular "day".
            var daysLeft = Math.Max(1, (int)Math.Ceiling((daysUntilExpiration ?? TimeSpan.Zero).TotalDays));
            Title = "OpenMSG - Evaluation Build";
            EvaluationBanner.Message = $"This is an evaluation copy of OpenMSG and expires in {daysLeft} day{(daysLeft == 1 ? "" : "s")}. For licensing enquiries contact {_config.SupportEmail}.";
            EvaluationBanner.IsOpen = true;

            string tempStorageFolder = Windows.Storage.ApplicationData.Current.TemporaryFolder.Path;

            // The "N" format gives 32 hex digits without hyphens, so each window gets its own
            // OMSG_-prefixed folder under the app's temporary storage. The OMSG_ prefix is what
            // the purge in ClearTempPath looks for.
            tempPath = Path.Combine(tempStorageFolder, $"OMSG_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempPath);

            // Apply admin config + user prefs
            if (_config.HideAboutMenu)         InfoButton.Visibility = Visibility.Collapsed;
            // The commercial-licence banner stays hidden if either policy hides it or the user
            // closed it in an earlier session. The dismissal is persisted by
            // CommercialLicenseBanner_CloseButtonClick.
            if (_config.HideLicensingPrompt || IsLicenseBannerDismissed()) CommercialLicenseBanner.Visibility = Visibility.Collapsed;
            if (_config.HideThemeToggle)       ThemeToggleButton.Visibility = Visibility.Collapsed;
            if (_config.HideThirdPartyCredits) ThirdPartyCreditsMenuItem.Visibility = Visibility.Collapsed;

            // Only hide the Info button if ALL its items are hidden.
            if (_config.DisableTelemetry && _config.HideThirdPartyCredits)
                InfoButton.Visibility = Visibility.Collapsed;

            // When the support message is hidden, the licence banner keeps the message set in the
            // XAML, because the address text is only filled in the else branch.
            if (_config.HideSupportMessage)
            {
                SupportMessageTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                CommercialLicenseBanner.Message = "Using OpenMSG for business? Please apply for a commercial license by contacting " + _config.SupportEmail + ".";
                SupportMessageTextBlock.Text = "📩 Looking for support? Contact " + _config.SupportEmail;
            }

            // The window must be resized before it is centred, because CenterWindow reads the
            // current window size to work out the offset.
            ResizeWindow(_config.DefaultWindowWidth, _config.DefaultWindowHeight);
            CenterWindow();

            // NavigationStarting is wired here, before any content is loaded. Every navigation,
            // including the first email render, therefore passes through the link policy in
            // MsgWebView_NavigationStarting.
            MsgWebView.NavigationStarting += MsgWebView_NavigationStarting;
            var hWnd = WindowNative.GetWindowHandle(this);
            WindowId wndId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
            AppWindow appWindow = AppWindow.GetFromWindowId(wndId);
            // The icon is set only where title-bar customisation is supported. Elsewhere the
            // window keeps its default icon.
            if (AppWindowTitleBar.IsCustomizationSupported())
            {
                appWindow.SetIcon("Assets\\icon.ico");
            }

            // parse whatever comes after the exe path
            cmdArgs = Environment.GetCommandLineArgs();

            // Update UI with current telemetry state
            if (_config.DisableTelemetry)
            {
                TelemetrySection.Visibility = Visibility.Collapsed;
                TelemetrySectionDivider.Visibility = Visibility.Collapsed;
            }
            else
            {
                // A missing ID shows as empty text. The stored flag means opted out, so the toggle
                // shows its inverse, and a missing or non-boolean value leaves telemetry switched
                // on.
                TelemetryIdText.Text = (_userSettings.Read("AnonymousId") as string) ?? "";
                TelemetryOptOutToggle.IsOn = !(_userSettings.Read("TelemetryOptOut") is true);
            }

            // Setup UI and attempt to process the file type
            InitializeTheme();
            // Fire-and-forget async void. The constructor returns before the WebView or the file
            // is ready, and StartInitialization handles any failure on its own.
            StartInitialization();
            // Handles telemetry and temp-folder cleanup when the window closes.
            Closed += MainWindow_Closed;

            // Track app launch
            _telemetry.TrackEvent("app_launched", new Dictionary<string, object>
            {
                { "launch_mode", cmdArgs.Length > 1 ? "file_association" : "direct" }
            });
            // Audit: application launched
            var launchMode = cmdArgs.Length > 1 ? "file_association" : "direct";
            // For a file-association launch the file path from the command line is appended. For
            // example, "Application launched. Mode: file_association. File: C:\mail\a.msg".
            var launchDetail = $"Application launched. Mode: {launchMode}.";
            if (cmdArgs.Length > 1) launchDetail += $" File: {cmdArgs[1]}";
            // Audit event 1000 records each launch, whichever mode is used.
            _audit.Log(1000, launchDetail);
        }

        /// <summary>
        /// Places the window in the middle of the work area of its display, falling back to the
        /// primary display. If no display area is returned, the window stays where it is.
        /// </summary>
        private void CenterWindow()
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            var wndId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = AppWindow.GetFromWindowId(wndId);
            var displayArea = DisplayArea.GetFromWindowId(wndId, DisplayAreaFallback.Primary);

            if (displayArea != null)
            {
                var screenWidth = displayArea.WorkArea.Width;
                var screenHeight = displayArea.WorkArea.Height;
                var windowWidth = appWindow.Size.Width;
                var windowHeight = appWindow.Size.Height;

                // The work-area origin is added so this works on secondary monitors. For example,
                // a work area at X=1920 that is 1920 wide, with a window 1728 wide, gives x = 1920
                // + 96 = 2016.
                var x = displayArea.WorkArea.X + (screenWidth - windowWidth) / 2;
                var y = displayArea.WorkArea.Y + (screenHeight - windowHeight) / 2;

                appWindow.Move(new Windows.Graphics.PointInt32(x, y));
            }
        }

        /// <summary>
        /// Scales the configured size by the window's DPI and caps it at 90 % of the work area. For
        /// example, 1200×800 at 144 DPI (scale 1.5) gives 1800×1200. On a 1920×1040 work area the
        /// caps are 1728×936, so the final size is 1728×936.
        /// </summary>
        private void ResizeWindow(int defaultWidth, int defaultHeight)
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            var wndId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = AppWindow.GetFromWindowId(wndId);
            var displayArea = DisplayArea.GetFromWindowId(wndId, DisplayAreaFallback.Primary);

            uint dpi = GetDpiForWindow(hWnd);
            float scale = dpi / 96.0f;

            int width = (int)(defaultWidth * scale);
            int height = (int)(defaultHeight * scale);

            int finalWidth = width;
            int finalHeight = height;

            if (displayArea != null)
            {
                var workArea = displayArea.WorkArea;

                // Math.Max keeps each cap at least one pixel, so a zero-sized work area can't
                // produce a zero or negative window size.
                int maxWidth = Math.Max(1, (int)(workArea.Width * 0.9));
                int maxHeight = Math.Max(1, (int)(workArea.Height * 0.9));

                finalWidth = Math.Min(width, maxWidth);
                finalHeight = Math.Min(height, maxHeight);
            }

            appWindow.Resize(new SizeInt32(finalWidth, finalHeight));
        }

        /// <summary>
        /// The temp folder is removed only when the window closes. Attachments the user opened from
        /// it in other applications lose their files at that point.
        /// </summary>
        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            _telemetry.TrackEvent("app_closed");
            ClearTempPath();
        }

        /// <summary>
        /// Persists the dismissal so that, on later launches, the constructor hides the banner
        /// through IsLicenseBannerDismissed.
        /// </summary>
        private void CommercialLicenseBanner_CloseButtonClick(InfoBar sender, object args)
        {
            // signify the user has seen the commercial license banner
            _userSettings.Write("LicenseBannerDismissed", true);
            _telemetry.TrackEvent("dismissed_commercial_license_banner", new Dictionary<string, object>());
        }

        /// <summary>
        /// The pattern `is true` treats a missing, null or non-boolean setting as not dismissed.
        /// </summary>
        private bool IsLicenseBannerDismissed()
        {
            return _userSettings.Read("LicenseBannerDismissed") is true;
        }

        /// <summary>
        /// Order matters here. The WebView must be initialised before anything calls
        /// LoadHtmlIntoWebViewAsync, because its large-body fallback uses CoreWebView2 and the
        /// virtual host mapping.
        /// </summary>
        private async Task InitializeMainWindowAsync()
        {
            await InitializeWebViewAsync();

            // Subscribed once, after initialisation. It then runs after every navigation of the
            // viewer, including the print renders, and resizes the control to fit each page.
            MsgWebView.NavigationCompleted += MsgWebView_Loaded;

            // Process File if one is passed or if used as standalone
            if (cmdArgs.Length > 1)
            {
                var filePath = cmdArgs[1];
                // Errors during a command-line open close the app after their dialog. This is the
                // opposite of the picker and drop paths, which keep the window open.
                await ProcessOpenAs(filePath,
                    true // automatically close the app for free users or if extraction fails
                );
            }
            else
            {
                // Without a file argument, the window switches to the picker layout. The load
                // button is wired only here, so it does nothing in file-association mode.
                ProcessAsUtil();
                LoadMsgButton.Click += LoadMsgButton_Click;
            }

            // The usage count is incremented and checked after the first file has been handled. A
            // rating prompt therefore never appears before the email view.
            await TrackUsageAndPromptForRatingAsync(IncrementUsageCount());
        }

        /// <summary>
        /// Async void entry point called from the constructor. Every exception from initialisation
        /// is reported and shown here instead of escaping to the dispatcher.
        /// </summary>
        private async void StartInitialization()
        {
            try
            {
                await InitializeMainWindowAsync();
            }
            catch (Exception ex)
            {
                await _errorReporter.ReportErrorAsync(ex, "Initialization failed");
                // With suspending set, the app exits once this dialog closes. The exception was
                // already reported on the line above, so logError is off to avoid a second report.
                await ShowErrorDialog(
                    title: "Initialization Failed",
                    content: "A critical error occurred while initializing the app.",
                    ex: ex,
                    suspending: true,
                    logError: false
                    );
            }
        }

        private string GetTempFilePath(string filePath)
        {
            string name = Path.GetFileName(filePath);
            Directory.CreateDirectory(tempPath);
            var targetPath = Path.Combine(tempPath, name);
            try
            {
                File.Copy(filePath, targetPath, true);
            }
            catch (Exception ex)
            {
                _errorReporter.AddBreadcrumb($"Failed to copy file to temp location: {ex.Message}");
                targetPath = filePath;
            }
            return targetPath;
        }

        /// <summary>
        /// Opens one file and turns each failure type into its own dialog. A timing breadcrumb is
        /// recorded with the outcome label. With exitOnFailure set, every error dialog closes the
        /// app after it is dismissed.
        /// </summary>
        private async Task ProcessOpenAs(string filepath, bool exitOnFailure = false)
        {
            var timing = System.Diagnostics.Stopwatch.StartNew();
            var outcome = "success";
            try
            {
                await ExtractMSG(filepath);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission problems are shown but not sent to the error reporter, because
                // logError is false.
                outcome = "access_denied";
                await ShowErrorDialog(
                    "Access Denied",
                    "OpenMSG can't read or write the file because of a permissions issue.\n\nRequired access: Read (open) / Write (save attachments).\nTry moving the file to an unrestricted folder (e.g. Desktop or Documents), or run as your normal account rather than as Administrator.",
                    ex: ex,
                    suspending: exitOnFailure,
                    logError: false);
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException and EndOfStreamException both derive from IOException.
                // They must stay above the IOException catch, or they would show the "open in
                // another program" message.
                outcome = "file_not_found";
                await ShowErrorDialog(
                    "The file can't be found",
                    "OpenMSG could not find the file. It may have been moved, renamed or deleted since it was selected.",
                    ex: ex,
                    suspending: exitOnFailure);
            }
            catch (EndOfStreamException ex)
            {
                outcome = "truncated";
                await ShowErrorDialog(
                    "The file appears to be incomplete or empty",
                    "OpenMSG could not read this file because the data ended unexpectedly (it may be empty or only partially saved).",
                    ex: ex,
                    suspending: exitOnFailure);
            }
            catch (IOException ex)
            {
                // Any IOException not caught above lands here, including sharing violations. The
                // dialog assumes another program holds the file, and the error is not reported.
                outcome = "io_error";
                await ShowErrorDialog(
                    "The file is open in another program",
                    "OpenMSG could not read the file because it's open in another program (perhaps Outlook).\n\nPlease close it and reopen OpenMSG.",
                    ex: ex,
                    suspending: exitOnFailure,
                    logError: false);
            }
            catch (InvalidDataException ex)
            {
                outcome = "invalid_file";
                await ShowErrorDialog(
                    "This file does not appear to be a valid .msg email",
                    "OpenMSG could not recognise this file as an OpenMSG / Outlook email document. It may have been saved in a different format or is corrupt.",
                    ex: ex,
                    suspending: exitOnFailure);
            }
            catch (Helpers.MsgFormatException ex)
            {
                outcome = "unreadable_msg";
                await ShowErrorDialog(
                    "This .msg file appears to be damaged or unsupported",
                    "OpenMSG could not read this file. It may be corrupt, saved in a very old or unsupported format, or contain unusual data. Try opening it in Outlook first to check it is intact.",
                    ex: ex,
                    suspending: exitOnFailure);
            }
            catch (COMException ex)
            {
                outcome = "com_error";
                // The HRESULT is included in the message, so users can quote it when asking for
                // help.
                await ShowErrorDialog(
                    "Error reading the file",
                    "OpenMSG hit a problem reading or unpacking this email, possibly due to an unsupported or partially corrupt file. (COM error code: " + ex.ErrorCode + ")",
                    ex: ex,
                    suspending: exitOnFailure);
            }
            catch (Exception ex)
            {
                outcome = "unexpected_error";
                await ShowErrorDialog(
                    "Unable to Open Email",
                    $"An unexpected error occurred.",
                    ex: ex,
                    suspending: exitOnFailure);
            }
            finally
            {
                // Runs on success and failure alike. The outcome stays "success" unless one of the
                // catches changed it.
                timing.Stop();
                try
                {
                    // FileInfo.Length throws if the file no longer exists, for example after a
                    // file_not_found outcome. The surrounding catch keeps that from replacing the
                    // real result.
                    _errorReporter.AddBreadcrumb($"timing: ProcessOpenAs done in {timing.ElapsedMilliseconds} ms, outcome={outcome}, size={new FileInfo(filepath).Length}");
                }
                catch { /* breadcrumbs must never break the open flow */ }
            }
        }

        /// <summary>
        /// Shows the picker layout by removing AppLoader from the root grid. ShowEmailView adds it
        /// back later.
        /// </summary>
        private void ProcessAsUtil()
        {
            // Opened as a standalone. switch layout and wait for file load
            _telemetry.TrackEvent("app_opened_as_standalone");

            // turn on standalone grid
            UtilProcessWindow.Visibility = Visibility.Visible;
            // turn off standard grid
            Universe.Children.Remove(AppLoader);
        }

        // Ensure the standard loader grid is visible and utility grid is hidden
        private void ShowEmailView()
        {
            // Removing UtilProcessWindow does nothing when it was already removed. The Contains
            // check stops AppLoader from being added twice when a second file is picked or
            // dropped.
            Universe.Children.Remove(UtilProcessWindow);
            if (!Universe.Children.Contains(AppLoader))
                Universe.Children.Add(AppLoader);
        }

        /// <summary>
        /// Deletes this window's folder, then purges other OMSG_ folders in the same parent that
        /// are over an hour old. Because both steps share one try, a failure to delete this
        /// window's folder skips the purge as well.
        /// </summary>
        private void ClearTempPath()
        {
            if (tempPath != null)
            {
                try
                {
                    // The delete is recursive, so every parser output, staged body and print PDF
                    // in the folder goes with it.
                    Directory.Delete(tempPath, true);

                    // run purge
                    DirectoryInfo[]? tempFolders = Directory.GetParent(tempPath)?.GetDirectories();
                    if (tempFolders == null) return;

                    // Folders created within the last 60 minutes are kept. For example, at 14:00 a
                    // folder created at 13:30 survives and one from 12:45 is deleted. Each
                    // deletion has its own try, so one locked folder doesn't stop the rest.
                    tempFolders
                        .Where(dir =>
                            dir.Name.StartsWith("OMSG_")
                            && dir.CreationTime < DateTime.Now.AddMinutes(-60)
                        ).ToList()
                        .ForEach(dir =>
                        {
                            try
                            {
                                dir.Delete(true);
                            }
                            catch
                            {
                                // skip any directories which cant be deleted
                            }
                        });
                }
                catch (Exception ex)
                {
                    _errorReporter.AddBreadcrumb($"Failed to clear temp path: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Opens the picker in standalone mode. A picked file is then processed with exitOnFailure
        /// left false, so a bad file shows an error and the app stays open.
        /// </summary>
        private async void LoadMsgButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker();

            // Get the window handle and pass it to the picker for WinUI 3 compatibility
            var hwnd = WindowNative.GetWindowHandle(this);
            // In a desktop WinUI 3 app the picker has no owner window unless it is associated with
            // this HWND, so it must be initialised before use.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            picker.SuggestedStartLocation = PickerLocationId.Desktop;
            picker.ViewMode = PickerViewMode.Thumbnail;

            // Filter file types to .msg documents
            picker.FileTypeFilter.Add(".msg");

            #pragma warning disable CA1416
            var pickedFile = await picker.PickSingleFileAsync();

            // A cancelled picker returns null, and nothing changes.
            if (pickedFile != null)
            {
                ShowEmailView();
                // The layout is switched before processing so the header and body controls that
                // ExtractMSG fills are in the visual tree.
                await ProcessOpenAs(
                    pickedFile.Path
                );
            }
            #pragma warning restore CA1416
        }

        /// <summary>
        /// Checks the file's existence, size, size limit and cloud-placeholder state, then resets
        /// the per-email state and runs the parser. The result fills the header, attachments and
        /// body. Throwing InvalidDataException lets ProcessOpenAs pick the "invalid file" dialog.
        /// </summary>
        private async Task ExtractMSG(string filepath)
        {
            // A missing path shows a notice and then closes this window. It does not throw, so
            // ProcessOpenAs records the outcome as "success".
            if (string.IsNullOrEmpty(filepath) || !File.Exists(filepath))
            {
                await ShowNotificationAsync("File not found.", "This file specified could not be found. Please double check the file specified is a .msg document.", "OK");
                Close();
                return;
            }

            var info = new FileInfo(filepath);

            // For example, a 0-byte or 300-byte file is rejected here, before the parser runs.
            if (info.Length < 512L)
                throw new InvalidDataException($"The file appears to be empty or truncated ({info.Length} bytes). A valid .msg file must be at least 512 bytes.");

            // Integer division rounds down to whole megabytes. With a 25 MB limit, a 25.9 MB file
            // counts as 25 and passes this check, while 26.0 MB is rejected.
            var fileSizeMb = (int)(info.Length / (1024 * 1024));
            if (fileSizeMb > _config.MaxFileSizeMb)
            {
                // suspending is true here whatever exitOnFailure says, so an oversized file always
                // exits the app after this dialog.
                await ShowErrorDialog(
                    title: "File too large",
                    content: $"The file is too large to open (size: {fileSizeMb} MB). Please choose a smaller file under {_config.MaxFileSizeMb} MB, or contact your system administrator.",
                    ex: null,
                    suspending: true,
                    logError: false);
                return;
            }

            // Cloud-only placeholders (OneDrive online-only, etc.) must be downloaded
            // before they can be parsed.
            const System.IO.FileAttributes recallAttributes = (System.IO.FileAttributes)0x00440000; // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS | FILE_ATTRIBUTE_RECALL_ON_OPEN
            // A bit test against both recall flags. The file counts as a placeholder if either
            // flag is set.
            if ((info.Attributes & recallAttributes) != 0)
            {
                throw new InvalidDataException("The file is a cloud placeholder that has not been downloaded yet.\n\nRight-click the file in Explorer and choose 'Always keep on this device', then try again.");
            }

            // Reset state
            ExternalAssetsBlockedBar.Visibility = Visibility.Collapsed;
            // Per-email state is cleared before parsing. If the parse throws, the previous email's
            // attachments and print option are therefore no longer offered.
            _currentAttachmentPaths.Clear();
            AttachmentPanel.Items.Clear();
            _currentEmail = null;
            _currentAttachments.Clear();
            _externalContentShown = false;
            PrintEmailButton.Visibility = Visibility.Collapsed;

            // Run the parser in its own process; it produces all output files in the temp folder.
            var envelope = await _parserClient.ParseAsync(filepath, tempPath, new OpenMSG.Helpers.ParserOptions
            {
                MaxFileBytes = _config.MaxFileSizeMb * 1024L * 1024L,
                MaxAttachmentBytes = _config.MaxAttachmentSizeMb * 1024L * 1024L,
                MaxAttachmentCount = _config.MaxAttachmentCount,
                BlockThirdPartyAssets = _config.BlockThirdPartyAssets,
                AllowJavaScript = _config.AllowJavaScriptInEmails,
                AllowExecutables = _config.DisableExecutableAttachmentCheck,
            });

            // Surface any parser failure as the matching exception so the Open-As
            // handlers show the right friendly dialogs.
            OpenMSG.Helpers.ParserClient.ThrowIfFailed(envelope);

            // A result with no email object becomes InvalidDataException, so ProcessOpenAs shows
            // the "not a valid .msg" dialog.
            var email = envelope.Email
                ?? throw new InvalidDataException("No message can be found within this file. Please double check the file specified is a .msg document.");
            // Kept for PrintEmailButton_Click, which does nothing while _currentEmail is null.
            _currentEmail = email;
            _currentAttachments = envelope.Attachments;

            DisplayNameText.Text = string.IsNullOrEmpty(email.SenderDisplayName) ? "No Sender Display Name" : email.SenderDisplayName;
            EmailText.Text = string.IsNullOrEmpty(email.SenderEmail) ? "No Sender Email Address" : email.SenderEmail;
            // RoundtripKind keeps the offset in the ISO text, and the result is shown in local
            // time using the current culture. A null or unparsable value shows "No Sent Date".
            SentOnText.Text = DateTimeOffset.TryParse(email.SentOnIso, null, DateTimeStyles.RoundtripKind, out var sent)
                ? sent.LocalDateTime.ToString(CultureInfo.CurrentCulture)
                : "No Sent Date";
            SubjectText.Text = string.IsNullOrEmpty(email.Subject) ? "No Subject" : email.Subject;
            // An empty recipient list still shows the label, for example "To: ". Several
            // recipients appear as "a@x; b@y".
            ToText.Text = $"To: {string.Join("; ", email.To)}";
            CCText.Text = $"Cc: {string.Join("; ", email.Cc)}";
            BCCText.Text = $"Bcc: {string.Join("; ", email.Bcc)}";

            // Must finish before the next line, because _currentAttachmentPaths is filled only as
            // regular attachment buttons are added.
            await BuildAttachmentUiAsync(envelope.Attachments);
            // The "save all" header appears only when at least one attachment was extracted
            // normally and saving is allowed. Blocked entries never count.
            AttachmentsHeader.Visibility = _currentAttachmentPaths.Count > 0 && !_config.DisableAttachmentSave ? Visibility.Visible : Visibility.Collapsed;

            _sanitisedHtmlBody = await File.ReadAllTextAsync(email.BodyHtmlPath);

            // May be null when nothing external was blocked. ShowExternalContent_Click checks for
            // that before reading it.
            _bodyExternalHtmlPath = email.BodyHtmlExternalPath;

            // Only offer the external content choice when third-party assets are blocked
            // and the email actually references them. The externalised copy loads only
            // if the user chooses.
            var showExternalChoice = _config.BlockThirdPartyAssets && email.ContainsExternalResources;
            // The bar and its button are controlled separately. When overrides are not allowed,
            // the bar can still appear without a way to load the content.
            ExternalAssetsBlockedBar.Visibility = showExternalChoice ? Visibility.Visible : Visibility.Collapsed;
            ShowExternalContentButton.Visibility = _config.AllowExternalContentOverride ? Visibility.Visible : Visibility.Collapsed;

            // Uses the display name as it was received, including null or empty.
            Initials.Text = Helpers.FileHelpers.DetermineInitials(email.SenderDisplayName);
            // Render the sanitised content (no external content until the user asks).
            await LoadHtmlIntoWebViewAsync(_sanitisedHtmlBody);
            // Only enable print once the email has actually been rendered.
            PrintEmailButton.Visibility = _config.DisableEmailPrint ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Tries an in-memory navigation first. If the body is too large, it writes the body to
        /// email_body.html in the temp folder and navigates through the virtual host, deleting that
        /// file after the next navigation completes.
        /// </summary>
        private async Task LoadHtmlIntoWebViewAsync(string htmlBody)
        {
            // WebView2's NavigateToString caps at ~2 MB and throws ArgumentException above
            // that. For larger bodies, write to a temp file and navigate to the virtual
            // msg-assets.local mapping.
            try
            {
                MsgWebView.NavigateToString(htmlBody);
            }
            catch (ArgumentException)
            {
                // The fixed file name means each large body overwrites the last one. The temp
                // folder is served as msg-assets.local, so the https URL on the next line resolves
                // to this file.
                var htmlTempPath = Path.Combine(tempPath, "email_body.html");
                await File.WriteAllTextAsync(htmlTempPath, htmlBody, System.Text.Encoding.UTF8);
                MsgWebView.CoreWebView2.Navigate("https://msg-assets.local/email_body.html");
                // The local handler removes itself, so it fires once. It runs next to
                // MsgWebView_Loaded, which handles the same event to resize the control.
                MsgWebView.NavigationCompleted += DeleteTempBodyHandler;

                void DeleteTempBodyHandler(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
                {
                    MsgWebView.NavigationCompleted -= DeleteTempBodyHandler;
                    try { File.Delete(htmlTempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// This only hides the bar. The external content stays unloaded.
        /// </summary>
        private void DismissExternalAssetsBar_Click(object sender, RoutedEventArgs e)
        {
            ExternalAssetsBlockedBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Loads the stored external version of the body on request. It also marks it as shown, so
        /// the print path stops inlining external images and prints what is on screen.
        /// </summary>
        private async void ShowExternalContent_Click(object? sender, RoutedEventArgs e)
        {
            _telemetry.TrackEvent("external_content_shown", new Dictionary<string, object>());
            ExternalAssetsBlockedBar.Visibility = Visibility.Collapsed;

            if (string.IsNullOrEmpty(_bodyExternalHtmlPath) || !File.Exists(_bodyExternalHtmlPath))
                return;

            // The externalised copy contains the full sanitised markup including the
            // remote image/layout URLs. Only load it on demand, into the in-app viewer.
            var htmlBody = await File.ReadAllTextAsync(_bodyExternalHtmlPath);
            // Replacing the shown body means Open in Browser and Print also use the external
            // version from now on.
            _sanitisedHtmlBody = htmlBody;
            _externalContentShown = true;
            await LoadHtmlIntoWebViewAsync(htmlBody);
        }

        /// <summary>
        /// Opens the current body in a separate viewer window at the same size and in the same
        /// light or dark theme as this one. Any failure is shown as an error dialog.
        /// </summary>
        private async void OpenEmailInBrowser_Click(object? sender, RoutedEventArgs e)
        {
            _telemetry.TrackEvent("opened_msg_in_full_browser", new Dictionary<string, object>());
            try
            {
                var hWnd = WindowNative.GetWindowHandle(this);
                var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd));
                var currentSize = appWindow.Size;
                // The Default theme defers to the application theme, the same rule used by
                // ThemeToggleButton_Click and SyncWebViewTheme.
                var isDark = Content is FrameworkElement fe
                    && (fe.RequestedTheme == ElementTheme.Dark
                        || (fe.RequestedTheme == ElementTheme.Default
                            && Application.Current.RequestedTheme == ApplicationTheme.Dark));
                var win = new FullEmailViewerWindow(_sanitisedHtmlBody, tempPath, currentSize, _config, _audit, isDark);
                win.Activate();
                await win.InitializeAsync();
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Unable to Open Email", $"Could not open the full email viewer: {ex.Message}");
            }
        }

        /// <summary>
        /// The button's Tag holds the extracted file path set by AddAttachmentButton. Nothing
        /// happens without it, and launch failures are shown as a dialog.
        /// </summary>
        private async Task OpenAttachment(object sender, SplitButtonClickEventArgs e)
        {
            var button = sender as SplitButton;
            var filePath = button?.Tag as string;

            if (string.IsNullOrEmpty(filePath))
                return;

            try
            {
                // Open the extracted file with its default application
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
                await Windows.System.Launcher.LaunchFileAsync(file);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Error Opening File", $"An error occurred while trying to open this attachment: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns the parser's attachment list into list items, dialogs and audit entries. A
        /// count_exceeded entry blocks the whole list. Otherwise each entry goes to exactly one
        /// branch of the if-chain below.
        /// </summary>
        private async Task BuildAttachmentUiAsync(List<AttachmentManifest> attachments)
        {
            // If any entry is marked count_exceeded, nothing is shown, not even the allowed
            // entries. The dialog reports the full list size against the configured maximum.
            if (attachments.Any(x => x.BlockReason == "count_exceeded"))
            {
                var countDialog = new ContentDialog
                {
                    Title = "Too Many Attachments",
                    Content = $"This email contains {attachments.Count} attachments, which exceeds the maximum allowed of {_config.MaxAttachmentCount}. No attachments will be extracted or displayed for your safety.",
                    PrimaryButtonText = "Ok",
                    DefaultButton = ContentDialogButton.Primary
                };
                await ShowDialogInternalAsync(countDialog);
                // Audit 3004 records the blocked count and the Windows user name.
                _audit.LogWarning(3004, $"Email with {attachments.Count} attachments blocked. User: {Environment.UserName}.");
                return;
            }

            // Branch order matters. An entry with Error "disk_full" takes the first branch even if
            // it also carries a block reason, and only entries with no matching reason reach the
            // Blocked and regular branches.
            foreach (var att in attachments)
            {
                // Shows a dialog naming the drive root of the temp folder. No button is added, and
                // the loop moves on to the next entry.
                if (att.Error == "disk_full")
                {
                    await ShowErrorDialog(
                        "Insufficient Disk Space",
                        $"Could not save attachment '{att.FileName}' because the disk is full.\n\n" +
                        $"Free up space on the drive containing:\n{Path.GetPathRoot(tempPath)}\n\n" +
                        "Tip: Empty the Recycle Bin, delete temporary files, or move existing files to free up space.",
                        ex: null,
                        suspending: false,
                        logError: false
                    );
                }
                else if (att.BlockReason == "extraction_failed")
                {
                    // Extraction failed: skip the attachment.
                    continue;
                }
                else if (att.BlockReason == "total_size_exceeded")
                {
                    // Skipped without a dialog. Only audit 3003 records it.
                    _audit.Log(3003, $"Attachment '{att.FileName}' skipped: cumulative extraction limit reached. User: {Environment.UserName}.");
                    continue;
                }
                else if (att.BlockReason == "too_large")
                {
                    // Converts bytes to megabytes for the audit text. For example, 31457280 bytes
                    // gives 30.00 MB.
                    var sizeMb = att.SizeBytes / (1024.0 * 1024.0);
                    var attachmentDialog = new ContentDialog
                    {
                        Title = "Warning: Attachment is too large",
                        Content = $"The attachment '{att.FileName}' is too large and has been blocked by your System Administrator",
                        PrimaryButtonText = "Ok",
                        DefaultButton = ContentDialogButton.Primary
                    };
                    await ShowDialogInternalAsync(attachmentDialog);
                    _audit.Log(3003, $"Large attachment blocked. Size: {sizeMb:F2} MB. User: {Environment.UserName}.");
                    continue;
                }
                else if (att.Blocked)
                {
                    // Reached by blocked entries with none of the reasons handled above. It adds a
                    // disabled red item and records the extension in telemetry and audit 2001.
                    AddBlockedAttachmentButton(att);
                    _telemetry.TrackEvent("executable_attachment_blocked", new Dictionary<string, object> { { "extension", Path.GetExtension(att.FileName) ?? "" } });
                    _audit.LogWarning(2001, $"Executable attachment blocked. Extension: {Path.GetExtension(att.FileName)}. User: {Environment.UserName}.");
                }
                else
                {
                    // Only entries here get a path in _currentAttachmentPaths, so Save All copies
                    // only these.
                    AddAttachmentButton(att.Path);
                }
            }
        }

        /// <summary>
        /// Adds a red, non-interactive attachment button representing a file that has been blocked.
        /// </summary>
        private void AddBlockedAttachmentButton(AttachmentManifest att)
        {
            // The path is not added to _currentAttachmentPaths, so Save All skips this item. The
            // button is disabled, so it has no click or flyout.
            var contentGrid = new Grid
            {
                Padding = new Thickness(4)
            };

            // Column definitions
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A fixed 160-pixel text column lets long file names trim with an ellipsis instead of
            // stretching the item.
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });

            // Use FontIcon instead of generic Image for blocked status file
            var fontIcon = new FontIcon
            {
                Glyph = "\uE72E", // Lock glyph (represents blocked/secure file)
                FontSize = 20,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(fontIcon, 0);
            contentGrid.Children.Add(fontIcon);

            // Right column (vertical panel containing title and status text)
            var textPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center
            };

            textPanel.Children.Add(new TextBlock
            {
                Text = att.FileName,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            textPanel.Children.Add(new TextBlock
            {
                Text = "Blocked — executable content",
                FontSize = 12,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            Grid.SetColumn(textPanel, 1);
            contentGrid.Children.Add(textPanel);

            // Wrap in disabled SplitButton to act as an attachment list item styled in red
            var button = new SplitButton
            {
                Content = contentGrid,
                IsEnabled = false, // Prevent interaction
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                MinWidth = 150,
                MaxWidth = 250
            };

            // Wrap with rich ToolTip showing filename and status reason
            var attachTooltip = new ToolTip
            {
                Content = new TextBlock
                {
                    Text = att.FileName + "\nThis file contains a potentially dangerous executable payload and has been blocked for your safety.",
                    TextWrapping = TextWrapping.Wrap
                }
            };
            ToolTipService.SetToolTip(button, attachTooltip);

            var outerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 5, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            outerPanel.Children.Add(button);

            // The outer panel supplies the margin shared by every item in AttachmentPanel, blocked
            // or not.
            AttachmentPanel.Items.Add(outerPanel);
        }






        /// <summary>
        /// Registers the path for Save All, builds a split button that opens the file on click, and
        /// adds Save and Print menu items as policy allows. The size and icon are filled in
        /// afterwards without blocking.
        /// </summary>
        private void AddAttachmentButton(string filePath)
        {
            // Added before any UI is built, so Save All sees every attachment shown this way.
            _currentAttachmentPaths.Add(filePath);

            var contentGrid = new Grid
            {
                Padding = new Thickness(4)
            };

            // Column definitions
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });

            // Left column (Icon)
            var icon = new Image
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);
            contentGrid.Children.Add(icon);

            // Right column (vertical panel containing title and size text)
            var textPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center
            };

            var titleText = new TextBlock
            {
                Text = Path.GetFileName(filePath),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            textPanel.Children.Add(titleText);

            // A placeholder that LoadAttachmentDetailsAsync replaces once the file size has been
            // read.
            var sizeText = new TextBlock
            {
                Text = "Calculating size...",
                FontSize = 12,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            textPanel.Children.Add(sizeText);

            Grid.SetColumn(textPanel, 1);

            contentGrid.Children.Add(textPanel);

            // Main SplitButton
            var button = new SplitButton
            {
                Content = contentGrid,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                MinWidth = 150,
                MaxWidth = 250,
                Tag = filePath
            };
            // The main part of the split button launches the file with its default app through
            // OpenAttachment, which reads the path from Tag.
            button.Click += async (s, e) => await OpenAttachment(s, e);

            // Dropdown Flyout menu
            var flyout = new MenuFlyout();

            // Save
            if (!_config.DisableAttachmentSave)
            {
                var saveItem = new MenuFlyoutItem
                {
                    Text = "Save",
                    Icon = new FontIcon { Glyph = "\uE792" } // Save glyph
                };
                saveItem.Tag = filePath;
                // The path is read back from the menu item's own Tag, not from a captured
                // variable.
                saveItem.Click += async (s, e) => await SaveAttachment((string)((MenuFlyoutItem)s).Tag);
                flyout.Items.Add(saveItem);
            }

            // Print (not offered for .msg attachments)
            if (!_config.DisableAttachmentPrint && Path.GetExtension(filePath)?.ToLower() != ".msg")
            {
                // The extension is compared in lower case, so "A.MSG" is also excluded from
                // printing.
                var printItem = new MenuFlyoutItem
                {
                    Text = "Print",
                    Icon = new FontIcon { Glyph = "\uE749" } // Print glyph
                };
                printItem.Tag = filePath;
                printItem.Click += async (s, e) => await PrintAttachment((string)((MenuFlyoutItem)s).Tag);
                flyout.Items.Add(printItem);
            }

            // A flyout is attached only when it has items. With both saving and printing disabled,
            // the button has no dropdown content.
            if (flyout.Items.Count > 0)
            {
                button.Flyout = flyout;
            }

            var tt = new ToolTip { Content = new TextBlock { Text = Path.GetFileName(filePath) } };
            ToolTipService.SetToolTip(button, tt);

            var outerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 5, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            outerPanel.Children.Add(button);

            AttachmentPanel.Items.Add(outerPanel);

            // Discarded task. Failures are handled inside, and the button is already usable before
            // the details arrive.
            _ = LoadAttachmentDetailsAsync(filePath, icon, sizeText);
        }

        /// <summary>
        /// Fills in the size text, then the icon. A failure at either step sets "Unknown size", so
        /// an icon error after a successful size read also replaces the size.
        /// </summary>
        internal static async Task LoadAttachmentDetailsAsync(string filePath, Image icon, TextBlock sizeText)
        {
            try
            {
                var info = new FileInfo(filePath);
                if (info.Exists)
                {
                    sizeText.Text = Helpers.FileHelpers.FormatFileSize(info.Length);
                }
                await Helpers.FileHelpers.SetFileIconAsync(filePath, icon);
            }
            catch
            {
                sizeText.Text = "Unknown size";
            }
        }

        /// <summary>
        /// Copies one extracted attachment to a location the user picks, reading the whole file
        /// into memory. A cancelled picker does nothing, and errors are shown as a dialog.
        /// </summary>
        private async Task SaveAttachment(string filePath)
        {
            try
            {
                _telemetry.TrackEvent("save_attachment_initiated", new Dictionary<string, object> { { "extension", Path.GetExtension(filePath) } });

                var savePicker = new FileSavePicker();

                savePicker.SuggestedStartLocation = PickerLocationId.Downloads;
                savePicker.SuggestedFileName = Path.GetFileName(filePath);

                var fileExtension = Path.GetExtension(filePath)?.ToLower() ?? "";

                if (!string.IsNullOrEmpty(fileExtension))
                {
                    // Limits the save dialog to the attachment's own extension, in lower case. For
                    // example, "Report.PDF" offers ".pdf".
                    savePicker.FileTypeChoices.Add("File", [fileExtension]);
                }
                else
                {
                    // With no extension, a "." choice is offered instead, because the picker needs
                    // at least one file type choice.
                    savePicker.FileTypeChoices.Add("All Files", ["."]);
                }

                var hWnd = WindowNative.GetWindowHandle(this);
                InitializeWithWindow.Initialize(savePicker, hWnd);
                StorageFile file = await savePicker.PickSaveFileAsync();

                if (file != null)
                {
                    // Prevent updates to the file until after CompleteUpdatesAsync
                    CachedFileManager.DeferUpdates(file);

                    // Read and write file contents
                    var contents = await File.ReadAllBytesAsync(filePath);
                    // DeferUpdates was called before writing and CompleteUpdatesAsync follows, so
                    // a file provider sees a single finished update.
                    await FileIO.WriteBytesAsync(file, contents);

                    // Complete updates
                    FileUpdateStatus status = await CachedFileManager.CompleteUpdatesAsync(file);

                    // A successful save shows nothing. Any other status shows "Save Failed".
                    if (status == FileUpdateStatus.Complete)
                    {
                        // success
                    }
                    else
                    {
                        await ShowErrorDialog("Save Failed", "File save could not be completed.");
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Error saving file", $"An error occurred while saving the file: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies every regular attachment into a picked folder. Blocked items are never in the
        /// list.
        /// </summary>
        private async void SaveAllAttachments_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _telemetry.TrackEvent("save_all_attachments_initiated", new Dictionary<string, object> { { "count", _currentAttachmentPaths.Count } });
                var folderPicker = new FolderPicker { SuggestedStartLocation = PickerLocationId.Downloads };
                folderPicker.FileTypeFilter.Add("*");
                InitializeWithWindow.Initialize(folderPicker, WindowNative.GetWindowHandle(this));
                StorageFolder folder = await folderPicker.PickSingleFolderAsync();
                // A cancelled folder picker returns null and nothing is copied.
                if (folder == null) return;

                // An existing file of the same name is kept; the copy gets a numbered name.
                foreach (var path in _currentAttachmentPaths)
                {
                    // Any copy that throws ends the loop. Files copied earlier stay in the target
                    // folder, and one error dialog is shown.
                    var file = await StorageFile.GetFileFromPathAsync(path);
                    await file.CopyAsync(folder, file.Name, NameCollisionOption.GenerateUniqueName);
                }
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Error saving files", $"An error occurred while saving the attachments: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the file to the shell's print verb for its type. No window is requested, and the
        /// started process is not waited on.
        /// </summary>
        private async Task PrintAttachment(string filePath)
        {
            try
            {
                _telemetry.TrackEvent("attachment_printed", new Dictionary<string, object> { { "extension", Path.GetExtension(filePath) } });

                // Hand the file to the application registered for its "print" verb
                var startInfo = new ProcessStartInfo(filePath)
                {
                    Verb = "print",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                };
                // Returns as soon as the shell has started the handler. Later print failures
                // inside that application are not seen here.
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The shell raises Win32Exception when no application is registered to print this
                // type. That case gets its own message and is not sent to the error reporter.
                var fileName = Path.GetFileName(filePath);
                _telemetry.TrackEvent("attachment_print_failed");
                await ShowErrorDialog("Cannot Print", $"Windows couldn't find an application to print '{fileName}'.\n\nTry saving the file and printing from within its own application.");
            }
            catch (Exception ex)
            {
                // Every other failure is reported with the extension, then shown as a generic
                // print error.
                await _errorReporter.ReportErrorAsync(ex, $"Unexpected print failure for extension '{Path.GetExtension(filePath)}'");
                await ShowErrorDialog("Print Error", "An unexpected error occurred while trying to print. Try saving the file and printing manually.");
            }
        }

        /// <summary>
        /// Common path for modal dialogs. It waits for a XamlRoot, attaches the dialog, and shows
        /// it while holding the dialog semaphore. When suspending is set, it exits the app after
        /// the dialog closes.
        /// </summary>
        private async Task<ContentDialogResult> ShowDialogInternalAsync(ContentDialog dialog, bool suspending = false)
        {
            // ensure the XamlRoot is set
            await EnsureXamlRootAsync();
            dialog.XamlRoot = Content.XamlRoot;

            // A second ContentDialog opened while one is already open fails, so callers queue
            // here. A dialog requested during a progress dialog waits until DismissProgressDialog
            // releases the slot.
            await _dialogSemaphore.WaitAsync();
            ContentDialogResult result;
            try
            {
                result = await dialog.ShowAsync();
            }
            finally
            {
                _dialogSemaphore.Release();
            }
            // The exit happens after the semaphore is released and the result captured, so the
            // user always sees the dialog before the app closes.
            if (suspending) Application.Current.Exit();
            return result;
        }

        /// <summary>
        /// Dialogs can be requested from the constructor path before the root content has loaded.
        /// This waits for its Loaded event once, then removes the handler.
        /// </summary>
        private async Task EnsureXamlRootAsync()
        {
            // if XamlRoot is not ready, wait for it to be assigned
            if (Content != null && Content.XamlRoot == null)
            {
                var tcs = new TaskCompletionSource<bool>();
                RoutedEventHandler? handler = null;
                handler = (s, e) =>
                {
                    ((FrameworkElement)Content).Loaded -= handler;
                    tcs.TrySetResult(true);
                };
                ((FrameworkElement)Content).Loaded += handler;
                await tcs.Task;
            }
        }

        /// <summary>
        /// Defaults to the dark theme whatever the window uses, and shows only a close button.
        /// </summary>
        public async Task ShowNotificationAsync(string title, string message, string closeButtonText, ElementTheme theme = ElementTheme.Dark, bool suspending = false)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = closeButtonText,
                Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style,
                DefaultButton = ContentDialogButton.Close,
                RequestedTheme = theme
            };

            await ShowDialogInternalAsync(dialog, suspending);
        }

        /// <summary>
        /// For failures the user can act on. Nothing is sent to the error reporter.
        /// </summary>
        private async Task ShowErrorDialog(string title, string content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "OK"
            };

            await ShowDialogInternalAsync(dialog);
        }

        /// <summary>
        /// Reports ex to the error reporter, using the dialog text as context, unless logError is
        /// false. Callers passing a null exception also pass logError false.
        /// </summary>
        private async Task ShowErrorDialog(string title, string content, Exception ex, bool suspending = false, bool logError = true)
        {
            if (logError)
            {
                await _errorReporter.ReportErrorAsync(ex, content);
            }

            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "OK"
            };

            await ShowDialogInternalAsync(dialog, suspending);
        }

        /// <summary>
        /// Shows a modal dialog with a spinner that the user can't close, and returns without
        /// waiting. The caller must pass the returned dialog to DismissProgressDialog, or every
        /// later dialog waits on the semaphore.
        /// </summary>
        public async Task<ContentDialog> ShowProgressDialogAsync(string title, string message)
        {
            // ensure the XamlRoot is set
            await EnsureXamlRootAsync();

            var stackPanel = new StackPanel();
            stackPanel.Children.Add(new ProgressRing
            {
                IsActive = true,
                Width = 40,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16),
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                FontSize = 14
            });

            var dialog = new ContentDialog
            {
                Title = title,
                Content = stackPanel
            };

            var state = new DialogProgressState();
            dialog.Tag = state;
            // Escape and other user closes arrive with Result None and are cancelled. Only a close
            // started by DismissProgressDialog, which sets the flag first, goes through.
            dialog.Closing += (s, args) =>
            {
                var state = (DialogProgressState)s.Tag;
                if (!state.ClosingFromCode && args.Result == ContentDialogResult.None)
                    args.Cancel = true;
            };

            dialog.XamlRoot = Content.XamlRoot;
            // Taken here and held beyond this method. Unlike ShowDialogInternalAsync, the release
            // belongs to DismissProgressDialog.
            await _dialogSemaphore.WaitAsync();

            // Not awaited, because ShowAsync would complete only after the dialog closes.
            _ = dialog.ShowAsync();

            // Return the dialog so caller can hide it later
            return dialog;
        }

        /// <summary>
        /// Hides the dialog and releases the semaphore slot. The flag is set before Hide, so the
        /// Closing handler lets this close through.
        /// </summary>
        public void DismissProgressDialog(ContentDialog dialog)
        {
            var state = (DialogProgressState)dialog.Tag;
            // A second call for the same dialog does nothing, so its slot is released only once.
            if (state.ClosingFromCode) return;
            state.ClosingFromCode = true;
            dialog.Hide();
            // Releases the slot taken in ShowProgressDialogAsync.
            _dialogSemaphore.Release();
        }

        /// <summary>
        /// Builds a printable HTML document, renders it in the viewer, saves it as a PDF in the
        /// temp folder, restores the on-screen body and opens the PDF with the default app. The
        /// button is disabled for the whole operation.
        /// </summary>
        private async void PrintEmailButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentEmail == null) return;

            // Disabled first so a second click can't start an overlapping print while this one
            // awaits.
            PrintEmailButton.IsEnabled = false;
            _telemetry.TrackEvent("email_printed", new Dictionary<string, object>());

            // The print render replaces what the viewer shows, so the current body is captured
            // here and loaded back afterwards.
            var emailBodyHtml = _sanitisedHtmlBody;

            // Generate a printable PDF and open it with the default viewer.
            var printPdf = Path.Combine(tempPath, "openmsg_print.pdf");

            // The installed logo is embedded as base64 for the print header. If the file can't be
            // read, the document is printed without it.
            string? logoBase64 = null;
            if (!_config.HidePrintBranding)
            {
                try
                {
                    var logoPath = Path.Combine(Package.Current.InstalledLocation.Path, "Assets", "Square44x44Logo.targetsize-48.png");
                    var logoBytes = await File.ReadAllBytesAsync(logoPath);
                    logoBase64 = Convert.ToBase64String(logoBytes);
                }
                catch { /* logo is optional */ }
            }

            // While this dialog is open it holds the dialog semaphore, so in the catch below it
            // must be dismissed before ShowErrorDialog, or that dialog would wait forever.
            var progressDialog = await ShowProgressDialogAsync("Print Email", "Generating a printable document to open in your browser.\nThis will only take a moment.");
            try
            {
                try
                {
                    // External images are inlined only while third-party assets are blocked and
                    // the user has not chosen to show external content.
                    var printHtml = _printService.BuildPrintHtml(_currentEmail, _currentAttachments,
                        _sanitisedHtmlBody,
                        inlineExternalImages: _config.BlockThirdPartyAssets && !_externalContentShown,
                        addPrintableDocumentLabel: !_config.HidePrintBranding,
                        logoDataUri: logoBase64);

                    // Renders into MsgWebView itself and writes the PDF to openmsg_print.pdf,
                    // overwriting any earlier print from this window.
                    await NavigateAndPrintToPdfAsync(printHtml, printPdf);
                    _audit.Log(1102, $"Email printed to PDF. User: {Environment.UserName}.");

                    // The progress dialog is dismissed on the success path and in the catch, but
                    // not in the finally; if the reload or opening the PDF then fails, the catch's
                    // second dismissal does nothing.
                    DismissProgressDialog(progressDialog);
                    // Restores the on-screen email as soon as the PDF exists, before the viewer is
                    // launched.
                    await LoadHtmlIntoWebViewAsync(emailBodyHtml);

                    var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(printPdf);
                    await Windows.System.Launcher.LaunchFileAsync(file);
                }
                catch (Exception ex)
                {
                    DismissProgressDialog(progressDialog);
                    await _errorReporter.ReportErrorAsync(ex, "Email print failed");
                    await ShowErrorDialog("Print Error", "An unexpected error occurred while printing the email. Try again.");
                }
            }
            finally
            {
                // Runs on every path, so the viewer shows the email again even after a failure.
                await LoadHtmlIntoWebViewAsync(emailBodyHtml);
                PrintEmailButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Loads the print HTML into the viewer and writes it to a PDF with default print settings.
        /// The colour scheme is forced to light during printing, so the dark-mode inversion style
        /// added by MsgWebView_Loaded doesn't apply.
        /// </summary>
        private async Task NavigateAndPrintToPdfAsync(string printHtml, string pdfOutputPath)
        {
            // Print in the light colour scheme, then restore the user's scheme.
            var oldScheme = MsgWebView.CoreWebView2.Profile.PreferredColorScheme;
            MsgWebView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
            try
            {
                // A PDF path with no directory part falls back to the system temp folder for
                // staging.
                var tempDirectory = Path.GetDirectoryName(pdfOutputPath) ?? Path.GetTempPath();
                await NavigateAndWaitAsync(printHtml, tempDirectory);
                await MsgWebView.CoreWebView2.PrintToPdfAsync(pdfOutputPath,
                    MsgWebView.CoreWebView2.Environment.CreatePrintSettings());
            }
            finally
            {
                MsgWebView.CoreWebView2.Profile.PreferredColorScheme = oldScheme;
            }
        }

        /// <summary>
        /// Navigates the WebView2 to the given HTML and waits for the NavigationCompleted
        /// event, with a 30-second guard timeout.
        /// </summary>
        private async Task NavigateAndWaitAsync(string printHtml, string tempDirectory)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the WebView2 event handler when the result is set.
            var navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            string? tempFilePath = null;
            // Subscribed before navigating, so a navigation that completes very quickly is still
            // seen.
            MsgWebView.NavigationCompleted += NavigateAndWaitHandler;
            try
            {
                try
                {
                    MsgWebView.NavigateToString(printHtml);
                }
                catch (ArgumentException)
                {
                    // Over NavigateToString's 2 MB limit: stage the document in a temp
                    // file and load it via the virtual host instead.
                    tempFilePath = Path.Combine(tempDirectory, "openmsg_print.html");
                    await File.WriteAllTextAsync(tempFilePath, printHtml, System.Text.Encoding.UTF8);
                    MsgWebView.CoreWebView2.Navigate("https://msg-assets.local/" + Path.GetFileName(tempFilePath));
                }

                // After 30 seconds without NavigationCompleted the wait throws TimeoutException.
                // The navigation itself is not cancelled.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                var winner = await Task.WhenAny(navigation.Task, timeoutTask);
                if (winner != navigation.Task)
                    throw new TimeoutException("The print preview timed out waiting for the document to render.");
                // A completed but failed navigation (IsSuccess false) becomes an
                // InvalidOperationException, so no PDF is made of a broken page.
                if (!navigation.Task.Result)
                    throw new InvalidOperationException("The print document could not be rendered.");
            }
            finally
            {
                if (tempFilePath is not null)
                {
                    // This finally runs as soon as navigation completes, before the caller
                    // produces the PDF, so the page must already be fully loaded in memory when
                    // the staged HTML is deleted.
                    try { File.Delete(tempFilePath); } catch { }
                }
            }

            // One-shot handler. It removes itself and passes on whether the navigation succeeded.
            void NavigateAndWaitHandler(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                MsgWebView.NavigationCompleted -= NavigateAndWaitHandler;
                navigation.TrySetResult(args.IsSuccess);
            }
        }

        // ── Rating prompt ─────────────────────────────────────────────
        private static int ReadIntSetting(LocalSettingsConfigSource settings, string key, int defaultValue = 0)
        {
            // Accepts a stored int or a numeric string and falls back otherwise. For example, 7
            // gives 7, "7" gives 7, and "abc" or a missing key gives defaultValue.
            var value = settings.Read(key);
            return value is int i
                ? i
                : value is string s && int.TryParse(s, out var parsed)
                    ? parsed
                    : defaultValue;
        }

        /// <summary>
        /// Adds one to the persisted launch count and returns the new value. If the settings store
        /// throws, it returns 1, which is below both prompt thresholds.
        /// </summary>
        private int IncrementUsageCount()
        {
            try
            {
                var current = ReadIntSetting(_userSettings, "UsageOccasionCount");
                var next = current + 1;
                _userSettings.Write("UsageOccasionCount", next);
                return next;
            }
            catch { return 1; }
        }

        /// <summary>
        /// The numeric values are what is stored in settings, so they must not be renumbered.
        /// </summary>
        private enum RatingPromptState { NotShown = 0, DismissedFirstPrompt = 1, Completed = 2 }

        /// <summary>
        /// Asks at most twice: once at ten or more launches, then at fifty or more if the first ask
        /// was dismissed. Accepting at any point, or seeing the second ask, ends prompting, and
        /// errors are ignored.
        /// </summary>
        private async Task TrackUsageAndPromptForRatingAsync(int usageOccasionCount)
        {
            if (_config.DisableRatingPrompt) return;

            try
            {
                var state = (RatingPromptState)ReadIntSetting(_userSettings, "RatingPromptState");

                if (state == RatingPromptState.Completed) return;

                // For example, a count of 10 with state NotShown shows the first prompt. Accepting
                // stores Completed, and dismissing stores DismissedFirstPrompt. A count of 49 with
                // DismissedFirstPrompt shows nothing.
                if (state == RatingPromptState.NotShown && usageOccasionCount >= 10)
                {
                    _telemetry.TrackEvent("rating_prompt_shown", new Dictionary<string, object> { { "occasion", "first_prompt" } });
                    var accepted = await ShowRateAppPromptAsync(isSecondAsk: false);
                    _userSettings.Write("RatingPromptState", accepted ? (int)RatingPromptState.Completed : (int)RatingPromptState.DismissedFirstPrompt);
                }
                else if (state == RatingPromptState.DismissedFirstPrompt && usageOccasionCount >= 50)
                {
                    _telemetry.TrackEvent("rating_prompt_shown", new Dictionary<string, object> { { "occasion", "second_prompt" } });
                    await ShowRateAppPromptAsync(isSecondAsk: true);
                    // The second prompt always ends in Completed, whatever the user chose.
                    _userSettings.Write("RatingPromptState", (int)RatingPromptState.Completed);
                }
            }
            catch { /* ignore rating prompt errors */ }
        }

        /// <summary>
        /// Returns true only for the primary button. In that case the store rating flow is opened
        /// and recorded as accepted in telemetry.
        /// </summary>
        private async Task<bool> ShowRateAppPromptAsync(bool isSecondAsk)
        {
            var dialog = new ContentDialog
            {
                Title = isSecondAsk ? "One more tiny favor?" : "Enjoying OpenMSG?",
                Content = isSecondAsk
                    ? "Fifty OpenMSG sessions and still no rating? Respect. If OpenMSG has been useful, would you leave a quick Microsoft Store rating?"
                    : "You have used OpenMSG a few times now. If it has helped, a quick Microsoft Store rating would really help others find it.",
                PrimaryButtonText = isSecondAsk ? "Alright, I'll rate it" : "Rate OpenMSG",
                CloseButtonText = isSecondAsk ? "Not today" : "Maybe later",
                DefaultButton = ContentDialogButton.Primary,
                Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style
            };

            var result = await ShowDialogInternalAsync(dialog, false);

            if (result == ContentDialogResult.Primary)
            {
                _telemetry.TrackEvent("rating_prompt_action",
                    new Dictionary<string, object> { { "action", "accepted" }, { "occasion", isSecondAsk ? "second_prompt" : "first_prompt" } });
                await OpenStoreRatingAsync();
                return true;
            }

            _telemetry.TrackEvent("rating_prompt_action",
                new Dictionary<string, object> { { "action", "dismissed" }, { "occasion", isSecondAsk ? "second_prompt" : "first_prompt" } });
            return false;
        }

        /// <summary>
        /// Tries the in-app rate-and-review request first. If it throws, or ends in any status
        /// other than success or user cancel, the Store review page is opened by URI instead.
        /// </summary>
        private async Task OpenStoreRatingAsync()
        {
            try
            {
                var storeContext = StoreContext.GetDefault();
                InitializeWithWindow.Initialize(storeContext, WindowNative.GetWindowHandle(this));
                var result = await storeContext.RequestRateAndReviewAppAsync();

                // When the user cancels, the function stops here instead of falling through to the
                // Store page.
                if (result.Status == StoreRateAndReviewStatus.Succeeded ||
                    result.Status == StoreRateAndReviewStatus.CanceledByUser)
                    return;
            }
            catch { /* ignore errors */ }

            try
            {
                await Windows.System.Launcher.LaunchUriAsync(
                    new Uri("ms-windows-store://review/?ProductId=YOUR_STORE_PRODUCT_ID"));
            }
            catch { }
        }

        /// <summary>
        /// Copies the anonymous ID to the clipboard and relabels the button. Nothing happens when
        /// no ID is stored.
        /// </summary>
        private void CopyTelemetryId_Click(object sender, RoutedEventArgs e)
        {
            var id = _userSettings.Read("AnonymousId") as string;
            if (string.IsNullOrEmpty(id)) return;

            var dataPackage = new DataPackage();
            dataPackage.SetText(id);
            Clipboard.SetContent(dataPackage);
            CopyTelemetryIdLabel.Text = "Copied";
        }

        /// <summary>
        /// The toggle shows telemetry as on, while the setting stores the opposite. The opt-out
        /// event is tracked before the opt-out flag is written.
        /// </summary>
        private void TelemetryOptOut_Toggled(object sender, RoutedEventArgs e)
        {
            if (!TelemetryOptOutToggle.IsOn) _telemetry.TrackEvent("telemetry_opted_out");
            _userSettings.Write("TelemetryOptOut", !TelemetryOptOutToggle.IsOn);
        }

        // Theme state

        private void InitializeTheme()
        {
            // Chooses the theme in order of precedence: a forced admin theme, then the user's
            // saved choice, then the admin default, then the application theme. 1 is Light and 2
            // is Dark. For example, ForceTheme 0, a saved 2 and DefaultTheme 1 give Dark.
            int forcedTheme = _config.ForceTheme;
            int defaultTheme = _config.DefaultTheme;

            int targetTheme = 0; // 0 = Default

            if (forcedTheme == 1 || forcedTheme == 2) // 1=Light, 2=Dark
            {
                targetTheme = forcedTheme;
            }
            else
            {
                var savedTheme = _userSettings.Read("AppTheme");
                // A saved value other than an int 1 or 2, including a missing value, is ignored so
                // the admin default can apply.
                if (savedTheme is int t && (t == 1 || t == 2))
                {
                    targetTheme = t;
                }
                else if (defaultTheme == 1 || defaultTheme == 2)
                {
                    targetTheme = defaultTheme;
                }
            }

            if (targetTheme == 1 || targetTheme == 2)
            {
                if (Content is FrameworkElement fe)
                {
                    fe.RequestedTheme = targetTheme == 2 ? ElementTheme.Dark : ElementTheme.Light;
                    ThemeIcon.Glyph = targetTheme == 2 ? "\uE706" : "\uE708";
                }
            }
            else
            {
                // With no explicit theme, the root keeps Default and only the icon follows the
                // application theme.
                if (Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark)
                {
                    ThemeIcon.Glyph = "\uE706";
                }
                else
                {
                    ThemeIcon.Glyph = "\uE708";
                }
            }

            // Applies the result to WebView2. Before InitializeWebViewAsync has run, that call
            // does nothing, so InitializeWebViewAsync calls it again.
            SyncWebViewTheme();
        }

        /// <summary>
        /// Switches between light and dark, working out the current theme the same way as
        /// SyncWebViewTheme, then persists the choice and updates the WebView colour scheme.
        /// </summary>
        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (Content is FrameworkElement fe)
            {
                var currentTheme = fe.RequestedTheme;
                bool isDark = currentTheme == ElementTheme.Dark || (currentTheme == ElementTheme.Default && Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark);

                if (isDark)
                {
                    fe.RequestedTheme = ElementTheme.Light;
                    ThemeIcon.Glyph = "\uE708"; // Sun
                    // ElementTheme.Light is 1 and ElementTheme.Dark is 2, the same codes
                    // InitializeTheme reads back from "AppTheme".
                    _userSettings.Write("AppTheme", (int)ElementTheme.Light);
                    _telemetry.TrackEvent("theme_toggled", new Dictionary<string, object> { { "theme", "Light" } });
                }
                else
                {
                    fe.RequestedTheme = ElementTheme.Dark;
                    ThemeIcon.Glyph = "\uE706"; // Moon
                    _userSettings.Write("AppTheme", (int)ElementTheme.Dark);
                    _telemetry.TrackEvent("theme_toggled", new Dictionary<string, object> { { "theme", "Dark" } });
                }
                SyncWebViewTheme();
            }
        }


        /// <summary>
        /// Creates the CoreWebView2 and sets up its host mapping, settings and event handlers. This
        /// must finish before any navigation that uses CoreWebView2 or the msg-assets.local host.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            await MsgWebView.EnsureCoreWebView2Async();
            MsgWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "msg-assets.local",
                tempPath,
                CoreWebView2HostResourceAccessKind.Allow);
            MsgWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            MsgWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            MsgWebView.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
            MsgWebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

            // Script is enabled only if policy allows it. MsgWebView_Loaded still runs its own
            // script through ExecuteScriptAsync.
            MsgWebView.CoreWebView2.Settings.IsScriptEnabled = _config.AllowJavaScriptInEmails;
            MsgWebView.CoreWebView2.Settings.AreHostObjectsAllowed = false; // always blocked
            MsgWebView.CoreWebView2.Settings.IsWebMessageEnabled = false;   // always blocked

            SyncWebViewTheme();
        }

        /// <summary>
        /// Denies every permission request the page makes, whatever its kind.
        /// </summary>
        private void CoreWebView2_PermissionRequested(Microsoft.Web.WebView2.Core.CoreWebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs args)
        {
            // Deny all permission requests inside the WebView (camera, mic, location, notifications, etc.)
            args.State = CoreWebView2PermissionState.Deny;
        }

        /// <summary>
        /// Does nothing until the CoreWebView2 and its profile exist. The WebView's preferred
        /// scheme then follows the root element's effective theme.
        /// </summary>
        public void SyncWebViewTheme()
        {
            if (MsgWebView?.CoreWebView2?.Profile != null)
            {
                bool isDark = false;
                if (Content is FrameworkElement fe)
                {
                    isDark = fe.RequestedTheme == ElementTheme.Dark || (fe.RequestedTheme == ElementTheme.Default && Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark);
                }
                MsgWebView.CoreWebView2.Profile.PreferredColorScheme = isDark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
            }
        }

        /// <summary>
        /// Runs after every navigation. It reads the page height, sizes the control to it up to the
        /// texture limit, and hides the page's scrollbars. In dark mode it injects an inversion
        /// style, and it shows a warning when the page is too tall.
        /// </summary>
        private async void MsgWebView_Loaded(WebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                var scrollHeightStr = await sender.ExecuteScriptAsync("(document.body.scrollHeight).toString()");
                // ExecuteScriptAsync returns the result as JSON, so a string comes back wrapped in
                // quotes, such as "\"1200\"". Stripping them lets int.TryParse read 1200.
                var scrollHeightCleaned = scrollHeightStr.Replace("\"", "");

                if (int.TryParse(scrollHeightCleaned, out int contentHeight))
                {
                    const int maxWebViewHeight = 16384; // DirectX / WebView2 texture limit
                    // For example, a 1200-pixel page gives a height of 1236. A 16400-pixel page
                    // needs 16436, which is capped at 16384 and marks the content as too tall.
                    var isNaturallyWithinLimit = contentHeight + 36 <= maxWebViewHeight;

                    // Give the WebView exactly the space it needs to avoid the internal fallback scrollbar,
                    // capped at the texture limit.
                    sender.Height = Math.Min(maxWebViewHeight, contentHeight + 36);

                    // The style is injected only after a successful navigation. The height above
                    // is set either way.
                    if (e.IsSuccess)
                    {
                        // Force invert the text properly for dark mode, we also remove our scroll bars because
                        // we manage scrolling, not the browser engine.
                        await sender.ExecuteScriptAsync(@"
                            var style = document.createElement('style');
                            style.innerHTML = `
                                ::-webkit-scrollbar { display: none; }
                                html, body { scrollbar-width: none; }
                                @media (prefers-color-scheme: dark) {
                                    html { background-color: #ffffff; filter: invert(1) hue-rotate(180deg); }
                                    img, video, iframe, [style*=""background-image""] { filter: invert(1) hue-rotate(180deg); }
                                }
                            `;
                            document.head.appendChild(style);");
                    }

                    // The warning bar is opened but never closed here, so it stays open for later,
                    // shorter emails until the user closes it.
                    if (!isNaturallyWithinLimit && !_config.HideLargeEmailWarning)
                    {
                        // Warn the user that the email is too tall to show in full
                        LargeEmailWarningBar.IsOpen = true;
                    }
                }
            }
            catch (Exception)
            {
                // Sizing the viewer is best-effort.
            }
        }

        /// <summary>
        /// The virtual-host check comes first, because those URLs also start with "http". Reversing
        /// the order would cancel the app's own large-body and print loads. URIs starting with none
        /// of these prefixes are left to proceed.
        /// </summary>
        private void MsgWebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The app-internal virtual host may load content, but links clicked into it are not followed
            if (e.Uri.StartsWith("https://msg-assets.local/", StringComparison.OrdinalIgnoreCase))
            {
                if (e.IsUserInitiated)
                    e.Cancel = true;
            }
            // Cancel all other navigation (e.g. from anchor links inside email HTML body)
            else if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Every http or https navigation inside the viewer is cancelled. Only
                // user-initiated ones are then passed to the system browser or blocked by policy.
                e.Cancel = true;
                if (!e.IsUserInitiated)
                    return;

                if (_config.DisableExternalLinks)
                {
                    // Long URIs are cut for the audit log. For example, a 250-character link is
                    // logged as its first 200 characters followed by "...".
                    var truncated = e.Uri.Length > 200 ? e.Uri[..200] + "..." : e.Uri;
                    _audit.Log(3002,
                        $"External link blocked by policy. URI: {truncated}. User: {Environment.UserName}.");
                    _ = ShowNotificationAsync("Action Blocked",
                        "Opening external links has been disabled by your IT administrator.",
                        "OK", suspending: false);
                }
                else
                {
                    // Not awaited, so this event handler returns at once with the navigation
                    // already cancelled.
                    _ = Launcher.LaunchUriAsync(new Uri(e.Uri));
                }
            }
            else if (e.Uri.StartsWith("mailto", StringComparison.OrdinalIgnoreCase))
            {
                // Same pattern as for web links, but controlled by BlockMailtoLinks and recorded
                // under audit 3001.
                e.Cancel = true;
                if (!e.IsUserInitiated)
                    return;

                if (_config.BlockMailtoLinks)
                {
                    var truncated = e.Uri.Length > 200 ? e.Uri[..200] + "..." : e.Uri;
                    _audit.Log(3001,
                        $"Mailto link blocked by policy. URI: {truncated}. User: {Environment.UserName}.");
                    _ = ShowNotificationAsync("Action Blocked",
                        "Opening email links has been disabled by your IT administrator.",
                        "OK", suspending: false);
                }
                else
                {
                    _ = Launcher.LaunchUriAsync(new Uri(e.Uri));
                }
            }
        }

        /// <summary>
        /// Handles links that try to open a new window. Marking the event handled stops WebView2
        /// from opening its own window. Only http or https targets are then launched externally or
        /// blocked, and anything else is dropped.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(Microsoft.Web.WebView2.Core.CoreWebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs args)
        {
            // With no user-initiated check here, any http request for a new window is launched
            // unless policy blocks it.
            args.Handled = true;
            // As with NavigationStarting, DisableExternalLinks blocks the link and audits it.
            if (args.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (_config.DisableExternalLinks)
                {
                    var truncated = args.Uri.Length > 200 ? args.Uri[..200] + "..." : args.Uri;
                    _audit.Log(3002, $"External link blocked by policy. URI: {truncated}. User: {Environment.UserName}.");
                    return;
                }
                _ = Windows.System.Launcher.LaunchUriAsync(new Uri(args.Uri));
            }
        }
        /// <summary>
        /// The URL comes from the button's Tag. A non-button sender, a missing tag or a failed
        /// launch does nothing.
        /// </summary>
        private async void LegalLink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string url)
            {
                try { await Windows.System.Launcher.LaunchUriAsync(new Uri(url)); } catch { }
            }
        }

        /// <summary>
        /// Opens the bundled credits file with its default app. The launch is not awaited, so only
        /// a failure to find the file shows the "Not Found" dialog.
        /// </summary>
        private async void ThirdPartyCredits_Click(object sender, RoutedEventArgs e)
        {
            var filePath = Path.Combine(Package.Current.InstalledLocation.Path, "Assets", "ThirdPartyCredits.txt");

            try
            {
                var file = await StorageFile.GetFileFromPathAsync(filePath);
                _ = Windows.System.Launcher.LaunchFileAsync(file);
            }
            catch
            {
                await ShowErrorDialog("Not Found", "Third-party credits file is not available.");
            }
        }

        /// <summary>
        /// When drag-and-drop is disabled, no operation is accepted, so the drop is refused before
        /// Grid_Drop runs.
        /// </summary>
        private void Grid_DragOver(object sender, DragEventArgs e)
        {
            if (_config.DisableDragAndDrop) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            if (e.DragUIOverride != null)
            {
                e.DragUIOverride.Caption = "Open MSG file";
                e.DragUIOverride.IsContentVisible = true;
            }
        }

        /// <summary>
        /// Opens a dropped .msg file in the email view. The handler checks the policy again,
        /// reports any failure, and shows a generic error dialog.
        /// </summary>
        private async void Grid_Drop(object sender, DragEventArgs e)
        {
            if (_config.DisableDragAndDrop) return;
            _telemetry.TrackEvent("msg_file_opened_via_drop", new Dictionary<string, object>());
            try
            {
                if (e.DataView.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await e.DataView.GetStorageItemsAsync();
                    // Only the first dropped item is used, and it must be a file. Folders and
                    // extra items are ignored.
                    if (items.Count > 0 && items[0] is StorageFile file)
                    {
                        if (file.FileType.Equals(".msg", StringComparison.OrdinalIgnoreCase))
                        {
                            ShowEmailView();

                            // The email view is hidden while the dropped file is parsed, then
                            // shown again.
                            EmailViewBox.Visibility = Visibility.Collapsed;

                            // exitOnFailure keeps its default of false, so a bad dropped file
                            // shows an error and the window stays open.
                            await ProcessOpenAs(file.Path);
                            EmailViewBox.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            await ShowNotificationAsync("Invalid File", "Only .msg files are supported.", "OK");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await _errorReporter.ReportErrorAsync(ex, "Drag and drop failed");
                await ShowErrorDialog("Drag and Drop Error", "An error occurred while processing the dropped file.");
            }
        }
    }
}
