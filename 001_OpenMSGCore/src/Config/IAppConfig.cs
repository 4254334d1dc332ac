namespace OpenMSG.Core;

/// <summary>
/// The settings an administrator can set for the viewer, each read under its own name.
/// </summary>
public interface IAppConfig
{
    string SupportEmail { get; }

    bool HideAboutMenu { get; }
    bool HideLicensingPrompt { get; }
    bool HideThemeToggle { get; }
    bool HideThirdPartyCredits { get; }
    bool HideSupportMessage { get; }
    bool HideLargeEmailWarning { get; }
    bool HidePrintBranding { get; }

    bool DisableTelemetry { get; }
    bool DisableCrashReporting { get; }
    bool DisableEventLog { get; }
    bool DisableEmailPrint { get; }
    bool DisableAttachmentSave { get; }
    bool DisableAttachmentPrint { get; }
    bool DisableDragAndDrop { get; }
    bool DisableExecutableAttachmentCheck { get; }
    bool DisableExternalLinks { get; }
    bool DisableRatingPrompt { get; }

    bool AllowExternalContentOverride { get; }
    bool AllowJavaScriptInEmails { get; }
    bool AllowSandboxEscape { get; }

    bool BlockThirdPartyAssets { get; }
    bool BlockMailtoLinks { get; }

    bool AcceptEula { get; }
    bool AcceptPrivacyPolicy { get; }

    int MaxFileSizeMb { get; }
    int MaxAttachmentSizeMb { get; }
    int MaxAttachmentCount { get; }

    int DefaultWindowWidth { get; }
    int DefaultWindowHeight { get; }

    /// <summary>0 = none, 1 = light, 2 = dark; wins over the user's choice.</summary>
    int ForceTheme { get; }

    /// <summary>0 = system, 1 = light, 2 = dark; used until the user picks a theme.</summary>
    int DefaultTheme { get; }
}
