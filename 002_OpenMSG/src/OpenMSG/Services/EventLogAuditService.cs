using System.Diagnostics;
using OpenMSG.Core;

namespace OpenMSG;

/// <summary>
/// Writes audit entries to the Windows Application event log under the source "OpenMSG", with
/// their event id and level. The source is registered by an administrator (for example
/// <c>New-EventLog -LogName Application -Source OpenMSG</c>); a write that fails is dropped and
/// never breaks the app.
/// </summary>
internal sealed class EventLogAuditService : IAuditService
{
    private const string Source = "OpenMSG";

    public void Log(int eventId, string message) => Write(eventId, message, EventLogEntryType.Information);

    public void LogWarning(int eventId, string message) => Write(eventId, message, EventLogEntryType.Warning);

    private static void Write(int eventId, string message, EventLogEntryType type)
    {
        try
        {
            EventLog.WriteEntry(Source, message, type, eventId);
        }
        catch (Exception)
        {
            // Auditing is best-effort.
        }
    }
}
