using System.Text.Json;

namespace OpenMSG;

/// <summary>
/// Where telemetry and crash reports are sent, read from Assets/ServiceSettings.json beside the
/// app. A missing file or value leaves that service with nowhere to send.
/// </summary>
internal static class ServiceSettings
{
    private static readonly Lazy<Dictionary<string, string>> Values = new(Load);

    public static string Get(string name) => Values.Value.GetValueOrDefault(name, string.Empty);

    private static Dictionary<string, string> Load()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "ServiceSettings.json");
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }
}
