using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrabeNor.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Read<T>(string text) => JsonSerializer.Deserialize<T>(text, Options) ?? throw new JsonException("JSON 内容为空。");

    /// <summary>
    /// Strict JSON only: comments, trailing commas and anything but an object are refused.
    /// </summary>
    public static JsonObject Object(string text) => JsonNode.Parse(text) as JsonObject ?? throw new JsonException("JSON 顶层不是对象。");
}
