/*
 * Table-driven tests for two pure helpers: whether the EULA step counts as accepted, and taking
 * the domain out of a UPN-style sign-in name.
 */
using OpenMSG.Core;

namespace OpenMSG.Tests.Core;

public sealed class SmallRulesTests
{
    [Theory]
    [InlineData(false, false, true, true)]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, false, false)]
    [InlineData(false, true, false, false)]
    [InlineData(false, false, false, false)]
    public void EulaIsSkippedWhenUserAcceptedOrPolicyAcceptsBoth(bool eula, bool privacy, bool user, bool expected)
    {
        // Acceptance holds when the user has accepted, or when both policy flags are set; either
        // policy flag on its own is not enough.
        Assert.Equal(expected, EulaAcceptance.IsAccepted(eula, privacy, user));
    }

    [Theory]
    [InlineData("user@corp.com", "corp.com")]
    [InlineData("first.last@Sub.Corp.example ", "Sub.Corp.example")]
    [InlineData("user@", null)]
    [InlineData("CORP\\user", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void ExtractUpnDomain_TakesThePartAfterTheAt(string? upn, string? expected)
    {
        // The domain is trimmed and keeps its case, and an empty domain, a name with no "@", an
        // empty string or null all give null.
        Assert.Equal(expected, StringHelpers.ExtractUpnDomain(upn));
    }
}
