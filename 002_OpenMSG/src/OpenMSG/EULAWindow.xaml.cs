/*
 * Shows the terms and privacy consent window and reports the user's choice. The constructor sizes
 * and centers the window, locks any checkbox already accepted through configuration, and enables
 * Accept only when both boxes are checked. Accept stores EULAAccepted, raises Accepted so the
 * owner can open the main window, then closes; Decline exits the app. Telemetry events are sent
 * for the window being shown, checkbox clicks, link views and the final choice.
 */
using Microsoft.UI.Xaml;
using OpenMSG.Core;
using System;
using System.Runtime.InteropServices;

namespace OpenMSG
{
    public sealed partial class EULAWindow : Window
    {
        private readonly ITelemetryService _telemetry;
        private readonly LocalSettingsConfigSource _userSettings;

        public event EventHandler? Accepted;

        internal EULAWindow(ITelemetryService telemetry, bool termsAccepted, bool privacyAccepted, LocalSettingsConfigSource userSettings, bool hasUsedBefore)
        {
            _telemetry = telemetry;
            _userSettings = userSettings;
            InitializeComponent();
            ConfigureWindow();
            ApplyTheme();
            _telemetry.TrackEvent("eula_shown");
            // A returning user sees wording about updated terms instead of the default heading.
            if (hasUsedBefore)
            {
                HeaderText.Text = "Our Terms have been updated";
                SubtitleText.Text = "Please review and accept the updated Terms of Service and Privacy Policy";
            }
            // Terms accepted by configuration stay checked and disabled, so the user can't untick
            // them.
            if (termsAccepted)
            {
                TermsCheckBox.IsChecked = true;
                TermsCheckBox.IsEnabled = false;
            }

            if (privacyAccepted)
            {
                PrivacyCheckBox.IsChecked = true;
                PrivacyCheckBox.IsEnabled = false;
            }

            // IsChecked is nullable, and a null state counts as unchecked.
            AcceptButton.IsEnabled = (TermsCheckBox.IsChecked ?? false) && (PrivacyCheckBox.IsChecked ?? false);
        }

        private void ConfigureWindow()
        {
            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
            var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                windowId,
                Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);

            // GetDpiForWindow reports 96 at 100% scaling, so 144 DPI gives a scale of 1.5 and a
            // 900 by 900 window.
            float scale = GetDpiForWindow(hWnd) / 96f;
            int desiredWidth = (int)(600 * scale);
            int desiredHeight = (int)(600 * scale);

            int width = desiredWidth;
            int height = desiredHeight;
            if (displayArea != null)
            {
                var workArea = displayArea.WorkArea;
                // Caps each side at 90% of the work area, with a minimum of 1 pixel; with a 1280
                // by 720 work area, the 900 by 900 request becomes 900 by 648.
                int maxWidth = Math.Max(1, (int)(workArea.Width * 0.9));
                int maxHeight = Math.Max(1, (int)(workArea.Height * 0.9));
                width = Math.Min(desiredWidth, maxWidth);
                height = Math.Min(desiredHeight, maxHeight);
            }

            appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

            // Centers within the work area using X plus half the leftover width. For example, a
            // 648-high window in a 720-high work area starting at 0 lands at Y 36.
            int posX = displayArea.WorkArea.X + (displayArea.WorkArea.Width - width) / 2;
            int posY = displayArea.WorkArea.Y + (displayArea.WorkArea.Height - height) / 2;
            appWindow.Move(new Windows.Graphics.PointInt32(posX, posY));

            // Set the window icon (title bar and taskbar)
            if (Microsoft.UI.Windowing.AppWindowTitleBar.IsCustomizationSupported())
            {
                appWindow.SetIcon(@"Assets\icon.ico");
            }

            // Allow resize
            appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
            // Resizing and maximizing are set only when the default presenter is an
            // OverlappedPresenter.
            if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.IsResizable = true;
                presenter.IsMaximizable = true;
            }

        }

        private void ApplyTheme()
        {
            RootGrid.RequestedTheme = ElementTheme.Light;
        }

        private void ConsentCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _telemetry.TrackEvent("eula_consent_box_clicked");
            // Re-applies the constructor's rule on every check or uncheck.
            AcceptButton.IsEnabled = (TermsCheckBox.IsChecked ?? false) && (PrivacyCheckBox.IsChecked ?? false);
        }

        private void TermsLink_Click(Microsoft.UI.Xaml.Documents.Hyperlink sender, Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
        {
            _telemetry.TrackEvent("terms_link_viewed_in_eula");
            _ = Windows.System.Launcher.LaunchUriAsync(new Uri("https://legal.example/terms"));
        }

        private void PrivacyLink_Click(Microsoft.UI.Xaml.Documents.Hyperlink sender, Microsoft.UI.Xaml.Documents.HyperlinkClickEventArgs args)
        {
            _telemetry.TrackEvent("privacy_link_viewed_in_eula");
            _ = Windows.System.Launcher.LaunchUriAsync(new Uri("https://legal.example/privacy"));
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is stored before Accepted is raised, so the App handler opens the main
            // window before this window closes.
            _userSettings.Write("EULAAccepted", true);
            _telemetry.TrackEvent("eula_accepted");
            Accepted?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is stored on decline, so EULAAccepted keeps its previous value.
            _telemetry.TrackEvent("eula_declined");
            Application.Current.Exit();
        }

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
    }
}
