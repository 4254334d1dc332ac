namespace OpenMSG.Helpers;

/// <summary>
/// The limits and switches handed to the parser for one extraction; each becomes the
/// command-line flag that the parser's ParserArguments reads.
/// </summary>
internal sealed class ParserOptions
{
    public long MaxFileBytes { get; init; }
    public long MaxAttachmentBytes { get; init; }
    public int MaxAttachmentCount { get; init; }
    public bool BlockThirdPartyAssets { get; init; }
    public bool AllowJavaScript { get; init; }
    public bool AllowExecutables { get; init; }
}
