using OpenMSG.Core;
using Windows.Storage;

namespace OpenMSG;

/// <summary>
/// The user's own settings, kept in the app's local settings store. Values keep their types, so a
/// stored bool reads back as a bool and an int as an int.
/// </summary>
public sealed class LocalSettingsConfigSource : IConfigSource
{
    private readonly ApplicationDataContainer _settings = ApplicationData.Current.LocalSettings;

    public object? Read(string name) => _settings.Values.TryGetValue(name, out object? value) ? value : null;

    public void Write(string name, object value) => _settings.Values[name] = value;
}
