using System.Globalization;

namespace OpenMSG.Core;

/// <summary>
/// Reads each setting from the first source, in the order given, that holds a usable value for
/// it, and falls back to a default otherwise. Policy values arrive as registry DWORDs or strings:
/// any non-zero number means on.
/// </summary>
public sealed class AppConfig : IAppConfig
{
    private readonly IReadOnlyList<IConfigSource> _sources;

    public AppConfig(IEnumerable<IConfigSource> sources)
    {
        _sources = sources.ToList();
    }

    public string SupportEmail => Read(nameof(SupportEmail), "support@openmsg.example", v => v as string);

    public bool HideAboutMenu => Flag(nameof(HideAboutMenu));
    public bool HideLicensingPrompt => Flag(nameof(HideLicensingPrompt));
    public bool HideThemeToggle => Flag(nameof(HideThemeToggle));
    public bool HideThirdPartyCredits => Flag(nameof(HideThirdPartyCredits));
    public bool HideSupportMessage => Flag(nameof(HideSupportMessage));
    public bool HideLargeEmailWarning => Flag(nameof(HideLargeEmailWarning));
    public bool HidePrintBranding => Flag(nameof(HidePrintBranding));

    public bool DisableTelemetry => Flag(nameof(DisableTelemetry));
    public bool DisableCrashReporting => Flag(nameof(DisableCrashReporting));
    public bool DisableEventLog => Flag(nameof(DisableEventLog));
    public bool DisableEmailPrint => Flag(nameof(DisableEmailPrint));
    public bool DisableAttachmentSave => Flag(nameof(DisableAttachmentSave));
    public bool DisableAttachmentPrint => Flag(nameof(DisableAttachmentPrint));
    public bool DisableDragAndDrop => Flag(nameof(DisableDragAndDrop));
    public bool DisableExecutableAttachmentCheck => Flag(nameof(DisableExecutableAttachmentCheck));
    public bool DisableExternalLinks => Flag(nameof(DisableExternalLinks));
    public bool DisableRatingPrompt => Flag(nameof(DisableRatingPrompt));

    // Third-party content is blocked by default, with the user's override offered on the bar.
    public bool AllowExternalContentOverride => Flag(nameof(AllowExternalContentOverride), true);
    public bool AllowJavaScriptInEmails => Flag(nameof(AllowJavaScriptInEmails));
    public bool AllowSandboxEscape => Flag(nameof(AllowSandboxEscape));

    public bool BlockThirdPartyAssets => Flag(nameof(BlockThirdPartyAssets), true);
    public bool BlockMailtoLinks => Flag(nameof(BlockMailtoLinks));

    public bool AcceptEula => Flag(nameof(AcceptEula));
    public bool AcceptPrivacyPolicy => Flag(nameof(AcceptPrivacyPolicy));

    // The parser's own limits.
    public int MaxFileSizeMb => Number(nameof(MaxFileSizeMb), 3000);
    public int MaxAttachmentSizeMb => Number(nameof(MaxAttachmentSizeMb), 1000);
    public int MaxAttachmentCount => Number(nameof(MaxAttachmentCount), 100);

    // In 96-DPI units; fits within 90 % of a 1280 x 800 work area at 100 % scale.
    public int DefaultWindowWidth => Number(nameof(DefaultWindowWidth), 1000);
    public int DefaultWindowHeight => Number(nameof(DefaultWindowHeight), 700);

    public int ForceTheme => Number(nameof(ForceTheme), 0);
    public int DefaultTheme => Number(nameof(DefaultTheme), 0);

    private bool Flag(string name, bool fallback = false) => Read(name, fallback, value => value switch
    {
        bool b => b,
        int or long or uint or ulong => Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) => n != 0,
        string s when bool.TryParse(s.Trim(), out bool b) => b,
        _ => null
    });

    private int Number(string name, int fallback) => Read(name, fallback, value => value switch
    {
        int i => i,
        long l and >= int.MinValue and <= int.MaxValue => (int)l,
        string s when int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) => n,
        _ => null
    });

    // A source whose value can't be converted counts as not having it, so the next source is asked.
    private T Read<T>(string name, T fallback, Func<object, object?> convert)
    {
        foreach (var source in _sources)
        {
            if (source.Read(name) is { } raw && convert(raw) is T value)
            {
                return value;
            }
        }

        return fallback;
    }
}
