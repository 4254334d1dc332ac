using System.Net.Http.Json;
using OpenMSG.Core;

namespace OpenMSG;

/// <summary>
/// Sends usage events to PostHog's capture API under the user's anonymous id, each with the app
/// version and the corporate domain. Sending is fire-and-forget and failures are swallowed. The
/// host and project key come from ServiceSettings ("PostHogHost", "PostHogProjectKey"); without
/// them nothing is sent.
/// </summary>
internal sealed class PostHogTelemetryService : ITelemetryService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly IReadOnlyDictionary<string, object> NoProperties = new Dictionary<string, object>();

    private readonly LocalSettingsUserIdentityStore _identity;
    private readonly Lazy<string?> _domain = new(CorporateDomain.GetUpnDomain);

    public PostHogTelemetryService(LocalSettingsUserIdentityStore identity)
    {
        _identity = identity;
        _identity.GetOrCreateAnonymousId();
    }

    public void TrackEvent(string name) => TrackEvent(name, NoProperties);

    public void TrackEvent(string name, IReadOnlyDictionary<string, object> properties)
    {
        _ = SendAsync(name, properties);
    }

    private async Task SendAsync(string name, IReadOnlyDictionary<string, object> properties)
    {
        try
        {
            string host = ServiceSettings.Get("PostHogHost");
            string projectKey = ServiceSettings.Get("PostHogProjectKey");
            if (host.Length == 0 || projectKey.Length == 0)
            {
                return;
            }

            var eventProperties = properties.ToDictionary(p => p.Key, p => (object?)p.Value);
            eventProperties["app_version"] = MainWindow.VersionText;
            eventProperties["domain"] = _domain.Value;
            var payload = new Dictionary<string, object?>
            {
                ["api_key"] = projectKey,
                ["event"] = name,
                ["distinct_id"] = _identity.GetOrCreateAnonymousId(),
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
                ["properties"] = eventProperties,
            };
            using var response = await Http.PostAsJsonAsync(host.TrimEnd('/') + "/capture/", payload).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Telemetry never affects the app.
        }
    }
}
