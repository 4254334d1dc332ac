using Microsoft.Win32;
using OpenMSG.Core;

namespace OpenMSG;

/// <summary>
/// Settings under one registry key, e.g. the administrator's policy key.
/// </summary>
internal sealed class RegistryConfigSource : IConfigSource
{
    private readonly RegistryKey _hive;
    private readonly string _subKeyPath;

    public RegistryConfigSource(RegistryKey hive, string subKeyPath)
    {
        _hive = hive;
        _subKeyPath = subKeyPath;
    }

    /// <summary>The value stored under the key, or null when the key or the value is missing or can't be read.</summary>
    public object? Read(string name)
    {
        try
        {
            using RegistryKey? key = _hive.OpenSubKey(_subKeyPath);
            return key?.GetValue(name);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
