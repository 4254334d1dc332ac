using System;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using OpenMSG.Core;

namespace OpenMSG;

internal static class CorporateDomain
{
    /// <summary>
    /// Attempt to get the users UPN domain from several sources otherwise return null.
    /// </summary>
    /// <returns>corporate domain e.g. corp.com, or null</returns>
    internal static string? GetUpnDomain()
    {
        // Sources are tried in this order and the first non-null one wins. Each returns either
        // null or a lowercase value, so the result is lowercase or null.
        return GetEnvironmentDomain() ??
               GetNetworkDomain() ??
               GetAadJoinedDomain() ??
               GetOfficeUpnDomain();
    }

    private static string? GetEnvironmentDomain()
    {
        string? envDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
        // Treats an unset, empty or whitespace-only variable as absent, so the next source is
        // tried.
        return string.IsNullOrWhiteSpace(envDomain) ? null : envDomain.ToLowerInvariant();
    }

    // Use the DNS domain of the local computer.
    private static string? GetNetworkDomain()
    {
        try
        {
            // Any exception here becomes null, so the chain moves on to the next source.
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return string.IsNullOrWhiteSpace(domain) ? null : domain.ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    // Where it exists (AADJ/Hybrid Joined Windows 10 PCs) get the UPN of the user,
    // the match is found at HKLM:\SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo\*, same as:
    // dsregcmd.exe /status EG: AzureAdJoined : YES sub key UserEmail has the "@corp.com" suffix we need.
    private static string? GetAadJoinedDomain()
    {
        try
        {
            using var joinInfoKey = Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
            if (joinInfoKey == null) return null;

            var subKeyNames = joinInfoKey.GetSubKeyNames();
            // Returns from the first subkey that yields a domain, so with several joins the
            // enumeration order decides which one is used.
            foreach (var keyName in subKeyNames)
            {
                using var regKey = joinInfoKey.OpenSubKey(keyName);
                // A missing key or a non-string value reaches ExtractUpnDomain as null through the
                // 'as' cast.
                string? upnDomain = StringHelpers.ExtractUpnDomain(regKey?.GetValue("UserEmail") as string);
                if (!string.IsNullOrEmpty(upnDomain))
                    return upnDomain.ToLowerInvariant();
            }
        }
        catch
        {
            /* ignored */
        }

        return null;
    }

    // Try to detect corporate UPN suffix from AD UPN in Office 16+ settings,
    // e.g. HKCU:\SOFTWARE\Microsoft\Office\16.0\Common\Identity\ADUserName "user@corp.com".
    private static string? GetOfficeUpnDomain()
    {
        try
        {
            using var identityKey = Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Office\16.0\Common\Identity");
            // If the Identity key is absent, identityKey is null and null is passed on.
            string? domain = StringHelpers.ExtractUpnDomain(identityKey?.GetValue("ADUserName") as string);
            return string.IsNullOrEmpty(domain) ? null : domain.ToLowerInvariant();
        }
        catch
        {
            /* ignored */
        }

        return null;
    }
}
