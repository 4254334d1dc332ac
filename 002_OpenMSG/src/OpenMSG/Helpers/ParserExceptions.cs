namespace OpenMSG.Helpers;

/// <summary>
/// The parser could not be started, or ended without writing a manifest.
/// </summary>
internal class ParserLaunchException : Exception
{
    public ParserLaunchException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The parser could not be started inside its AppContainer; the caller may retry without it
/// only when policy allows.
/// </summary>
internal sealed class SandboxLaunchFailedException : ParserLaunchException
{
    public SandboxLaunchFailedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The file is not a readable .msg (the parser's "invalid_format").
/// </summary>
internal sealed class MsgFormatException : Exception
{
    public MsgFormatException(string message)
        : base(message)
    {
    }
}
