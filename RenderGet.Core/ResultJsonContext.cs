using System.Text.Json.Serialization;

namespace RenderGet.Core;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ResultJson))]
[JsonSerializable(typeof(List<ResultResponseNavigation>))]
public partial class ResultJsonContext : JsonSerializerContext
{
}
