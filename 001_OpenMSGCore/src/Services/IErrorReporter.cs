namespace OpenMSG.Core;

/// <summary>
/// Crash and error reports, each sent with the breadcrumbs gathered before it.
/// </summary>
public interface IErrorReporter
{
    Task ReportErrorAsync(Exception exception, string description);

    void AddBreadcrumb(string text);
}

/// <summary>
/// Used when policy or the user has turned crash reporting off: nothing is gathered or sent.
/// </summary>
public sealed class NullErrorReporter : IErrorReporter
{
    public Task ReportErrorAsync(Exception exception, string description) => Task.CompletedTask;

    public void AddBreadcrumb(string text)
    {
    }
}
