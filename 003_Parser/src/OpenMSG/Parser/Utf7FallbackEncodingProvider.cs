using System;
using System.Text;

namespace OpenMSG.Parser;

/// <summary>
/// Allows .NET to resolve legacy UTF-7 body and recipient strings emitted by older Outlook
/// versions. This provider maps UTF-7 requests to UTF-8 so decoding does not fail the whole extraction.
/// </summary>
internal sealed class Utf7FallbackEncodingProvider : EncodingProvider
{
    public override Encoding? GetEncoding(int codepage)
    {
        // UTF-7's codepage is 65000.
        return codepage == 65000 ? Encoding.UTF8 : null;
    }

    public override Encoding? GetEncoding(string name)
    {
        // Answers only "utf-7"; any other name returns null, which passes the request on to the
        // next provider.
        return name?.Equals("utf-7", StringComparison.OrdinalIgnoreCase) == true ? Encoding.UTF8 : null;
    }
}
