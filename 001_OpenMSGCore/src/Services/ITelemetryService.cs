namespace OpenMSG.Core;

/// <summary>
/// Anonymous usage events. Sending is fire-and-forget: a failure never reaches the caller.
/// </summary>
public interface ITelemetryService
{
    void TrackEvent(string name);

    void TrackEvent(string name, IReadOnlyDictionary<string, object> properties);
}

/// <summary>
/// Used when policy or the user has turned telemetry off: every event is dropped.
/// </summary>
public sealed class NullTelemetryService : ITelemetryService
{
    public void TrackEvent(string name)
    {
    }

    public void TrackEvent(string name, IReadOnlyDictionary<string, object> properties)
    {
    }
}
