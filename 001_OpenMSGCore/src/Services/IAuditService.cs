namespace OpenMSG.Core;

/// <summary>
/// The audit trail an administrator reads: each entry has an event id and a message.
/// </summary>
public interface IAuditService
{
    void Log(int eventId, string message);

    void LogWarning(int eventId, string message);
}

/// <summary>
/// Used when policy turns the event log off: entries are dropped.
/// </summary>
public sealed class NullAuditService : IAuditService
{
    public void Log(int eventId, string message)
    {
    }

    public void LogWarning(int eventId, string message)
    {
    }
}
