namespace OpenMSG.Core;

public static class StringHelpers
{
    /// <summary>
    /// The domain of a user principal name, e.g. "corp.com" for "user@corp.com"; null when the
    /// value has no domain part.
    /// </summary>
    public static string? ExtractUpnDomain(string? upn)
    {
        int at = upn?.LastIndexOf('@') ?? -1;
        if (at < 0)
        {
            return null;
        }

        string domain = upn![(at + 1)..].Trim();
        return domain.Length == 0 ? null : domain;
    }
}
