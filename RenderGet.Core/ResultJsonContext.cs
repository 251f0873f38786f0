namespace RenderGet.Core
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RenderGet.Core.ResultJson))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::RenderGet.Core.ResultResponseNavigation>))]
    public partial class ResultJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
