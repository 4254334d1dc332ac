using BugSplatDotNetStandard;
using OpenMSG.Core;

namespace OpenMSG;

/// <summary>
/// Sends error reports through the BugSplat client: the exception, its description and the
/// breadcrumbs gathered since start (the latest 100). The database name comes from
/// ServiceSettings ("BugSplatDatabase").
/// </summary>
internal sealed class BugSplatErrorReporter : IErrorReporter
{
    private const int MaxBreadcrumbs = 100;

    private readonly Queue<string> _breadcrumbs = new();

    public void AddBreadcrumb(string text)
    {
        lock (_breadcrumbs)
        {
            _breadcrumbs.Enqueue($"{DateTimeOffset.Now:o} {text}");
            if (_breadcrumbs.Count > MaxBreadcrumbs)
            {
                _breadcrumbs.Dequeue();
            }
        }
    }

    public async Task ReportErrorAsync(Exception exception, string description)
    {
        try
        {
            string breadcrumbs;
            lock (_breadcrumbs)
            {
                breadcrumbs = string.Join(Environment.NewLine, _breadcrumbs);
            }

            var client = new BugSplat(ServiceSettings.Get("BugSplatDatabase"), "OpenMSG", MainWindow.VersionText);
            await client.Post(exception, new ExceptionPostOptions
            {
                Description = description,
                Notes = breadcrumbs,
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A report that can't be sent must not raise a second error.
        }
    }
}
