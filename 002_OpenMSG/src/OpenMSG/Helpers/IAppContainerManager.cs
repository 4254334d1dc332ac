namespace OpenMSG.Helpers;

/// <summary>
/// Disposable, so the profile SID it exposes must not be used after disposal.
/// </summary>
internal interface IAppContainerManager : IDisposable
{
    // AppContainer SID, or IntPtr.Zero if the profile could not be created.
    IntPtr Sid { get; }

    // Grants the container write access to a directory. Returns false if the grant
    // could not be applied.
    bool GrantWriteAccess(string directoryPath);
}
