namespace OpenMSG.Core;

/// <summary>
/// One place that settings come from, such as a registry key or the app's local settings.
/// </summary>
public interface IConfigSource
{
    /// <summary>The value stored under <paramref name="name"/>, or null when this source has none.</summary>
    object? Read(string name);
}
