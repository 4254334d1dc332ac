/*
 * Shows an email's HTML body in a WebView2 inside its own window, with size and light or dark
 * theme chosen by the caller. The constructor only stores its inputs and creates the WebView.
 * InitializeAsync must be awaited afterwards: it sizes the window, creates the core WebView,
 * applies restrictive settings, attaches handlers and loads the body. The navigation handlers keep
 * the page in place and send http and mailto links either to the system launcher or, when config
 * forbids them, to the audit service, with a dialog shown only for in-page clicks. After each
 * successful load a style is injected that inverts colors under a dark scheme.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using OpenMSG.Core;
using Windows.Graphics;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace OpenMSG;

internal sealed class FullEmailViewerWindow : Window
{
    private readonly string _htmlBody;
    /// <summary>
    /// Folder served under the virtual host msg-assets.local; the fallback HTML file is also
    /// written here.
    /// </summary>
    private readonly string _tempPath;
    private readonly SizeInt32 _size;
    private readonly WebView2 _webView;
    /// <summary>
    /// Chooses the profile's preferred color scheme, which the style injected after each load
    /// reacts to.
    /// </summary>
    private readonly bool _isDark;
    private readonly IAppConfig _config;
    private readonly IAuditService _audit;

    public FullEmailViewerWindow(string htmlBody, string tempPath, SizeInt32 size,
        IAppConfig config, IAuditService audit, bool isDark = false)
    {
        _htmlBody = htmlBody;
        _tempPath = tempPath;
        _size = size;
        _config = config;
        _audit = audit;
        _isDark = isDark;

        Title = "OpenMSG – Full Email View";

        _webView = new WebView2();
        Content = _webView;
    }

    public async Task InitializeAsync()
    {
        var hWnd = WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);

        appWindow.Resize(_size);

        // CoreWebView2 is not usable until this completes, and every later step in this method
        // relies on it.
        await _webView.EnsureCoreWebView2Async();

        _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "msg-assets.local", _tempPath,
            CoreWebView2HostResourceAccessKind.Allow);

        _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        _webView.CoreWebView2.Settings.IsScriptEnabled = _config.AllowJavaScriptInEmails;
        _webView.CoreWebView2.Settings.AreHostObjectsAllowed = false;
        _webView.CoreWebView2.Settings.IsWebMessageEnabled = false;

        // Every permission request the page makes is denied, whatever its kind.
        _webView.CoreWebView2.PermissionRequested += (s, args) =>
        {
            args.State = CoreWebView2PermissionState.Deny;
        };

        _webView.CoreWebView2.Profile.PreferredColorScheme = _isDark
            ? CoreWebView2PreferredColorScheme.Dark
            : CoreWebView2PreferredColorScheme.Light;

        // Handlers are attached before any navigation, so the first load already passes through
        // them.
        _webView.NavigationStarting += OnNavigationStarting;
        _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
        _webView.NavigationCompleted += OnNavigationCompleted;

        try
        {
            _webView.NavigateToString(_htmlBody);
        }
        catch (ArgumentException)
        {
            // When NavigateToString rejects the string with ArgumentException, for example because
            // the body is too large, the HTML is written into the mapped folder and loaded through
            // the virtual host instead.
            var tempFilePath = Path.Combine(_tempPath, "email_body_fullview.html");
            await File.WriteAllTextAsync(tempFilePath, _htmlBody, System.Text.Encoding.UTF8);
            _webView.CoreWebView2.Navigate("https://msg-assets.local/email_body_fullview.html");
        }
    }

    /// <summary>
    /// Virtual-host URIs load unless the user started the navigation. Other http-prefixed URIs are
    /// always cancelled. A user click on one is then launched externally or blocked and audited.
    /// Mailto follows the same pattern under its own flag. URIs with any other scheme are not
    /// cancelled.
    /// </summary>
    private void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.Uri.StartsWith("https://msg-assets.local/", StringComparison.OrdinalIgnoreCase))
        {
            if (e.IsUserInitiated)
                e.Cancel = true;
        }
        else if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            if (e.IsUserInitiated)
            {
                if (_config.DisableExternalLinks)
                {
                    // Keeps log entries bounded; a 250-character URI is logged as its first 200
                    // characters plus "...".
                    var safeUri = e.Uri.Length > 200 ? e.Uri.Substring(0, 200) + "..." : e.Uri;
                    _audit.Log(3002, $"External link blocked by policy. URI: {safeUri}. User: {System.Environment.UserName}.");
                    // The task is discarded; failures are caught inside
                    // ShowBlockedNotificationAsync.
                    _ = ShowBlockedNotificationAsync("Action Blocked", "Opening external links has been disabled by your IT administrator.");
                }
                else
                {
                    _ = Windows.System.Launcher.LaunchUriAsync(new Uri(e.Uri));
                }
            }
        }
        else if (e.Uri.StartsWith("mailto", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            if (e.IsUserInitiated)
            {
                if (_config.BlockMailtoLinks)
                {
                    var safeUri = e.Uri.Length > 200 ? e.Uri.Substring(0, 200) + "..." : e.Uri;
                    _audit.Log(3001, $"Mailto link blocked by policy. URI: {safeUri}. User: {System.Environment.UserName}.");
                    _ = ShowBlockedNotificationAsync("Action Blocked", "Opening email links has been disabled by your IT administrator.");
                }
                else
                {
                    _ = Windows.System.Launcher.LaunchUriAsync(new Uri(e.Uri));
                }
            }
        }
    }

    /// <summary>
    /// The dialog is anchored to the WebView's XamlRoot. Any exception, such as another
    /// ContentDialog already being open, is swallowed, so a block is still audited even if no
    /// dialog appears.
    /// </summary>
    private async Task ShowBlockedNotificationAsync(string title, string message)
    {
        try
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = _webView.XamlRoot
            };
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Popups never open a second window. Http-prefixed targets follow DisableExternalLinks but
    /// only log when blocked, with no dialog. Targets with other schemes are dropped silently.
    /// </summary>
    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            if (_config.DisableExternalLinks)
            {
                var safeUri = e.Uri.Length > 200 ? e.Uri.Substring(0, 200) + "..." : e.Uri;
                _audit.Log(3002, $"External link blocked by policy. URI: {safeUri}. User: {System.Environment.UserName}.");
            }
            else
            {
                _ = Windows.System.Launcher.LaunchUriAsync(new Uri(e.Uri));
            }
        }
    }

    private async void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            // Under a dark scheme the whole page is inverted with a hue rotation. Images, video,
            // frames and background images are inverted a second time so they keep their colors.
            // The white html background makes transparent pages turn dark.
            await sender.ExecuteScriptAsync("""
                var style = document.createElement('style');
                style.innerHTML = `
                    @media (prefers-color-scheme: dark) {
                        html { background-color: #ffffff; filter: invert(1) hue-rotate(180deg); }
                        img, video, iframe, [style*="background-image"] { filter: invert(1) hue-rotate(180deg); }
                    }
                `;
                document.head.appendChild(style);
            """);
        }
    }
}
