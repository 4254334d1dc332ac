namespace OpenMSG;

/// <summary>
/// The anonymous id that telemetry is sent under, kept in the "AnonymousId" local setting. It is
/// created once and then reused; the About flyout shows it and copies it.
/// </summary>
internal sealed class LocalSettingsUserIdentityStore
{
    private const string SettingName = "AnonymousId";

    private readonly LocalSettingsConfigSource _settings;

    public LocalSettingsUserIdentityStore(LocalSettingsConfigSource settings)
    {
        _settings = settings;
    }

    public string GetOrCreateAnonymousId()
    {
        if (_settings.Read(SettingName) is string { Length: > 0 } id)
        {
            return id;
        }

        id = Guid.NewGuid().ToString();
        _settings.Write(SettingName, id);
        return id;
    }
}
