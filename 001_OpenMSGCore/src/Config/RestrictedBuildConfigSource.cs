namespace OpenMSG.Core;

/// <summary>
/// The values a restricted build fixes ahead of policy. Built with the constant
/// <c>RESTRICTED_BUILD</c>, it pins the outbound-data switches off: no telemetry and no crash
/// reports leave the machine. The normal build fixes nothing.
/// </summary>
public sealed class RestrictedBuildConfigSource : IConfigSource
{
#if RESTRICTED_BUILD
    private static readonly Dictionary<string, object> Pinned = new()
    {
        [nameof(IAppConfig.DisableTelemetry)] = true,
        [nameof(IAppConfig.DisableCrashReporting)] = true,
    };
#else
    private static readonly Dictionary<string, object> Pinned = new();
#endif

    public object? Read(string name) => Pinned.GetValueOrDefault(name);
}
