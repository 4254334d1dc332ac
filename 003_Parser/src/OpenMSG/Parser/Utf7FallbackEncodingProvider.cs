using System;
using System.Text;

namespace OpenMSG.Parser;

/// <summary>
/// Allows .NET to resolve legacy UTF-7 body and recipient strings emitted by older Outlook
/// versions. This provider answers UTF-7 requests with the UTF-7 decoder so decoding does not fail the
/// whole extraction.
/// </summary>
#pragma warning disable SYSLIB0001 // UTF-7 is obsolete, but these messages are written in it.
internal sealed class Utf7FallbackEncodingProvider : EncodingProvider
{
    public override Encoding? GetEncoding(int codepage)
    {
        // UTF-7's codepage is 65000.
        return codepage == 65000 ? Encoding.UTF7 : null;
    }

    public override Encoding? GetEncoding(string name)
    {
        // Answers only "utf-7"; any other name returns null, which passes the request on to the
        // next provider.
        return name?.Equals("utf-7", StringComparison.OrdinalIgnoreCase) == true ? Encoding.UTF7 : null;
    }
}
