namespace DrabeNor.Core;

/// <summary>
/// The release server's description of the newest version.
/// </summary>
public sealed record UpdateIndex(string Version, string DownloadUrl, long? SizeBytes, string? Sha256, string ReleaseNotes)
{
    /// <summary>
    /// A relative download_url is resolved against the index's own address.
    /// </summary>
    public static UpdateIndex Parse(string text, Uri source)
    {
        var root = Json.Object(text);
        var version = root["version"]?.GetValue<string>() ?? throw new FormatException("缺少 version。");
        var download = root["download_url"]?.GetValue<string>() ?? throw new FormatException("缺少 download_url。");
        ProductVersion.Parse(version);
        return new(version, new Uri(source, download).ToString(), root["size_bytes"]?.GetValue<long>(), root["sha256"]?.GetValue<string>(),
            root["release_notes"]?.GetValue<string>() ?? "");
    }
}
