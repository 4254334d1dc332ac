/*
 * Checks how AppConfig merges its sources. The first source holding a convertible value for a
 * setting wins, values that don't convert fall through to later sources, and a built-in default
 * applies when no source has one. A dictionary-backed IConfigSource plays the policy key and the
 * plain key.
 */
using OpenMSG.Core;

namespace OpenMSG.Tests.Core;

public sealed class AppConfigTests
{
    private sealed class Source(Dictionary<string, object> values) : IConfigSource
    {
        /// <summary>
        /// A missing name reads as null, as an absent registry value would.
        /// </summary>
        public object? Read(string name) => values.GetValueOrDefault(name);
    }

    // As App builds it: the restricted build first, then the policy key, then the plain key.
    private static AppConfig Build(Dictionary<string, object> policy, Dictionary<string, object> machine) =>
        new([new RestrictedBuildConfigSource(), new Source(policy), new Source(machine)]);

    [Fact]
    public void PolicyWinsOverMachineKeyWhichWinsOverDefault()
    {
        // DisableExternalLinks and MaxFileSizeMb come from the plain key only because the policy
        // key lacks them, and MaxAttachmentSizeMb, set nowhere, takes its default of 1000.
        var config = Build(
            new() { ["HideAboutMenu"] = 1, ["MaxAttachmentCount"] = 5, ["SupportEmail"] = "help@corp.example" },
            new() { ["HideAboutMenu"] = 0, ["MaxAttachmentCount"] = 50, ["DisableExternalLinks"] = 1, ["MaxFileSizeMb"] = 10 });

        Assert.True(config.HideAboutMenu);
        Assert.Equal(5, config.MaxAttachmentCount);
        Assert.Equal("help@corp.example", config.SupportEmail);
        Assert.True(config.DisableExternalLinks);
        Assert.Equal(10, config.MaxFileSizeMb);
        Assert.Equal(1000, config.MaxAttachmentSizeMb);
    }

    /// <summary>
    /// Trace: " 0 " is trimmed and parses as 0, so the flag is off although the plain key holds 1;
    /// "true" and "False" are matched without regard to case.
    /// </summary>
    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    [InlineData(7L, true)]
    [InlineData("1", true)]
    [InlineData(" 0 ", false)]
    [InlineData("true", true)]
    [InlineData("False", false)]
    public void FlagsTreatNonZeroAsOn(object raw, bool expected)
    {
        // The plain key says the opposite, so only a value the policy key could convert wins.
        var config = Build(new() { ["DisableTelemetry"] = raw }, new() { ["DisableTelemetry"] = expected ? 0 : 1 });

        Assert.Equal(expected, config.DisableTelemetry);
    }

    [Fact]
    public void UnconvertibleValueFallsThroughToNextSource()
    {
        // "maybe" and "dark" don't convert, so the plain key's 1 and "2" apply; 42 is not taken as
        // a string, and no other source sets SupportEmail, so the default shows.
        var config = Build(
            new() { ["DisableEventLog"] = "maybe", ["DefaultTheme"] = "dark", ["SupportEmail"] = 42 },
            new() { ["DisableEventLog"] = 1, ["DefaultTheme"] = "2" });

        Assert.True(config.DisableEventLog);
        Assert.Equal(2, config.DefaultTheme);
        Assert.Equal("support@openmsg.example", config.SupportEmail);
    }

    [Fact]
    public void DefaultsWhenNoSourceHasAValue()
    {
        var config = Build([], []);

        Assert.Equal((3000, 1000, 100), (config.MaxFileSizeMb, config.MaxAttachmentSizeMb, config.MaxAttachmentCount));
        Assert.True(config.BlockThirdPartyAssets);
        Assert.True(config.AllowExternalContentOverride);
        Assert.EndsWith(".example", config.SupportEmail);
        // The default window size stays within 90 percent of 1280 by 800.
        Assert.InRange(config.DefaultWindowWidth, 1, 1280 * 9 / 10);
        Assert.InRange(config.DefaultWindowHeight, 1, 800 * 9 / 10);
        Assert.Equal((0, 0), (config.ForceTheme, config.DefaultTheme));
        Assert.False(config.DisableTelemetry || config.DisableCrashReporting || config.AllowSandboxEscape
            || config.AllowJavaScriptInEmails || config.AcceptEula || config.HidePrintBranding);
    }
}
