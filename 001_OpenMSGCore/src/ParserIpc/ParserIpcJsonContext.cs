using System.Text.Json.Serialization;

namespace OpenMSG.Core.ParserIpc;

/// <summary>
/// Source-generated serialiser shared by the parser (writer) and the viewer (reader), so both
/// sides agree on the snake_case field names, e.g. <c>error_code</c>.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(ParseManifest))]
public sealed partial class ParserIpcJsonContext : JsonSerializerContext
{
}
