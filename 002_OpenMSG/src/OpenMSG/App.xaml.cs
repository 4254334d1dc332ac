/*
 * Bootstraps the app. The constructor builds configuration from layered sources, reads per-user
 * settings, and uses them to pick real or no-op audit, telemetry, crash-reporting and print
 * services. On launch an evaluation check runs first, and an expired copy only shows a Win32
 * message box and exits. Otherwise the stored EULA state decides whether the main window opens at
 * once or only after the EULA window raises Accepted. The service instances built once here are
 * shared with whichever windows open.
 */
using Microsoft.UI.Xaml;
using OpenMSG.Helpers;
using OpenMSG.Core;
using System;
using System.Runtime.InteropServices;

namespace OpenMSG
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        private readonly IAppConfig _config;
        private readonly ParserClient _parserClient;
        private readonly ITelemetryService _telemetry;
        private readonly IErrorReporter _errorReporter;
        private readonly IAuditService _audit;
        private readonly IEmailPrintService _printService;
        private readonly LocalSettingsConfigSource _userSettings;
        private Window? _window;
        private EULAWindow? _eulaWindow;

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            InitializeComponent();
            // Sources go to AppConfig in this order: build restrictions, then the Policies
            // registry key, then the plain HKLM key.
            var configSources = new System.Collections.Generic.List<IConfigSource>();
            configSources.Add(new RestrictedBuildConfigSource());
            configSources.Add(new RegistryConfigSource(
                Microsoft.Win32.Registry.LocalMachine,
                "SOFTWARE\\Policies\\OpenMSG"));
            configSources.Add(new RegistryConfigSource(
                Microsoft.Win32.Registry.LocalMachine,
                "SOFTWARE\\OpenMSG"));
            _config = new AppConfig(configSources);
            _userSettings = new LocalSettingsConfigSource();

            var telemetryOptOutSetting = _userSettings.Read("TelemetryOptOut");
            // Only a stored bool true counts as opting out; a missing value or any other type
            // leaves telemetry on.
            bool userOptedOutTelemetry = telemetryOptOutSetting is bool b && b;

            _audit = _config.DisableEventLog
                ? new NullAuditService()
                : new EventLogAuditService();
            // Either the admin setting or the user opt-out swaps in the no-op service, and the
            // same rule governs crash reporting below.
            _telemetry = (_config.DisableTelemetry || userOptedOutTelemetry)
                ? new NullTelemetryService()
                : new PostHogTelemetryService(new LocalSettingsUserIdentityStore(_userSettings));
            _errorReporter = (_config.DisableCrashReporting || userOptedOutTelemetry)
                ? new NullErrorReporter()
                : new BugSplatErrorReporter();
            _parserClient = new ParserClient(new AppContainerManager(), _audit, _config);
            _printService = _config.DisableEmailPrint
                ? new NullEmailPrintService()
                : new EmailPrintService(new EmailPrintDocumentBuilder());
            // Hooked last, so the error reporter the handler uses is already assigned.
            UnhandledException += App_UnhandledException;
        }

        private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms
            _errorReporter.ReportErrorAsync(e.Exception, "Unhandled exception (global handler)");
#pragma warning restore CA1416
            // The report call isn't awaited, and marking the exception handled keeps the app
            // running after it.
            e.Handled = true;
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            TimeSpan? evaluationRemaining = null;
            var enforcer = new EvaluationEnforcer(EvaluationEnforcer.DefaultMarkerPaths());
            var evaluation = enforcer.Evaluate(DateTimeOffset.UtcNow);
            // An expired evaluation returns before any window is created, and the message box path
            // exits the app.
            if (evaluation.IsExpired)
            {
                ShowEvaluationExpiredMessage(evaluation.ExpiresOn);
                return;
            }
            evaluationRemaining = evaluation.Remaining;
            var eulaAccepted = _userSettings.Read("EULAAccepted") is bool ea && ea;
            // Any stored count above zero marks a returning user, which makes the EULA window show
            // its updated-terms wording.
            var hasUsedBefore = _userSettings.Read("UsageOccasionCount") is int uoc && uoc > 0;

            if (EulaAcceptance.IsAccepted(
                    _config.AcceptEula,
                    _config.AcceptPrivacyPolicy,
                    eulaAccepted))
            {
                _window = new MainWindow(_telemetry, _errorReporter, _audit, _config, _parserClient, _printService, _userSettings, evaluationRemaining);
                _window.Activate();
            }
            else
            {
                _eulaWindow = new EULAWindow(_telemetry, _config.AcceptEula, _config.AcceptPrivacyPolicy, _userSettings, hasUsedBefore);
                // The main window is only created once the user accepts, and it receives the same
                // evaluationRemaining captured above.
                _eulaWindow.Accepted += (_, _) =>
                {
                    _window = new MainWindow(_telemetry, _errorReporter, _audit, _config, _parserClient, _printService, _userSettings, evaluationRemaining);
                    _window.Activate();
                };
                _eulaWindow.Activate();
            }
        }

        private void ShowEvaluationExpiredMessage(DateTimeOffset? expiredOn)
        {
            // When the expiry date is known, the message shows it in the d MMMM yyyy format
            // alongside the evaluation length; otherwise a generic text is used.
            string message = expiredOn is { } d
                ? $"Your {EvaluationEnforcer.EvaluationDays}-day evaluation of OpenMSG ended on {d:d MMMM yyyy}.\n\n" +
                  $"OpenMSG opens, searches and prints .msg files without Microsoft Outlook. " +
                  $"To keep using it, email {_config.SupportEmail} to purchase a commercial licence."
                : $"The evaluation period for this copy of OpenMSG has ended.\n\n" +
                  $"To continue using OpenMSG, please contact {_config.SupportEmail} to arrange a commercial licence.";
            // No owner window is given, and 0x30 is the Win32 warning icon flag with the default
            // OK button. The call blocks until the box is dismissed.
            _ = MessageBox(
                IntPtr.Zero,
                message,
                "OpenMSG – Evaluation Expired",
                0x00000030u);
            Application.Current.Exit();
        }

        // WinUI 3 does not expose a standalone MessageBox-style API;
        // use the Win32 MessageBox API for this critical shutdown message.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string lpText, string lpCaption, uint uType);
    }
}
