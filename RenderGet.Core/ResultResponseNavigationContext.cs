using System.Text.Json.Serialization;

namespace RenderGet.Core;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<ResultResponseNavigation>))]
partial class ResultResponseNavigationContext : JsonSerializerContext
{
}
