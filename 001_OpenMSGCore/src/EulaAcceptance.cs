namespace OpenMSG.Core;

/// <summary>
/// Decides whether the EULA step can be skipped at start.
/// </summary>
public static class EulaAcceptance
{
    /// <summary>
    /// True when the user accepted before, or policy accepts both the terms and the privacy
    /// policy. A policy that accepts only one leaves the window up, with that box ticked and locked.
    /// </summary>
    public static bool IsAccepted(bool acceptEula, bool acceptPrivacyPolicy, bool userAccepted) =>
        userAccepted || (acceptEula && acceptPrivacyPolicy);
}
