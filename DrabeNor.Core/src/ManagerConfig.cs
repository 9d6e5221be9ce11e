using System.Text.Json;

namespace DrabeNor.Core;

/// <summary>
/// The manager's settings: manager-config.json beside the executable, with keys of an optional
/// override file in the data folder taking precedence.
/// </summary>
public sealed record ManagerConfig
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public string IdentityUrl { get; init; } = "";
    public string ChannelServer { get; init; } = "";
    public string UpdateIndexUrl { get; init; } = "";
    public string PublisherThumbprint { get; init; } = "";
    public int TimeoutSeconds { get; init; } = 30;
    public bool AllowTestHttp { get; init; }

    public static ManagerConfig Load(string bundledPath, string overridePath)
    {
        var values = Json.Object(Files.Read(bundledPath));
        if (File.Exists(overridePath))
            foreach (var (key, value) in Json.Object(Files.Read(overridePath))) values[key] = value?.DeepClone();
        return values.Deserialize<ManagerConfig>(Options) ?? throw new JsonException("管理器配置为空。");
    }
}
