using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrabeNor.Core;

public sealed record ClawSetting(ClawSettingId Id, string Title, string CurrentValue, string RecommendedValue, string State, bool IsRecommended, string Error)
{
    public bool CanApply => Error.Length == 0 && !IsRecommended;
}

public sealed record ClawConfigurationSnapshot(IReadOnlyList<ClawSetting> Items, string ConfigHash);

/// <summary>
/// The OpenClaw settings the manager recommends for agents that share one Gateway: no automatic
/// session reset, private chats kept apart per account, channel and peer, and the gateway tool
/// denied.
/// </summary>
public static class ClawConfigurationPolicy
{
    private const string DirectScope = "per-account-channel-peer";

    /// <summary>
    /// One item per ClawSettingId in declaration order. The hash travels with the snapshot so that
    /// an apply made from it can be refused once the file has changed.
    /// </summary>
    public static ClawConfigurationSnapshot Read(JsonObject root, string hash)
        => new(Enum.GetValues<ClawSettingId>().Select(id => Evaluate(root, id).Setting).ToArray(), hash);

    /// <summary>
    /// One JSON merge patch with the recommended value of the selected setting, or of every setting
    /// that can be applied when none is selected; empty when there is nothing to apply.
    /// </summary>
    public static JsonObject CreatePatch(JsonObject root, ClawSettingId? selected)
    {
        var patch = new JsonObject();
        // A null selection means every setting.
        foreach (var id in Enum.GetValues<ClawSettingId>().Where(i => selected is null || i == selected))
        {
            var (setting, recommended) = Evaluate(root, id);
            // A setting whose current value has the wrong type, or that already matches, adds
            // nothing. If nothing is added, the patch stays empty.
            if (!setting.CanApply) continue;
            var (section, key, _) = Describe(id);
            // The session settings share one "session" object in the patch. Their keys are merged
            // there rather than each replacing the others.
            if (patch[section] is not JsonObject part) patch[section] = part = new JsonObject();
            part[key] = recommended.DeepClone();
        }
        return patch;
    }

    /// <summary>
    /// Any id not listed here, DeniedTools included, maps to tools.deny.
    /// </summary>
    private static (string Section, string Key, string Title) Describe(ClawSettingId id) => id switch
    {
        ClawSettingId.SessionReset => ("session", "reset", "会话自动重置"),
        ClawSettingId.DirectScope => ("session", "dmScope", "私聊会话隔离"),
        ClawSettingId.TypeResets => ("session", "resetByType", "按会话类型的重置覆盖"),
        ClawSettingId.ChannelResets => ("session", "resetByChannel", "按渠道的重置覆盖"),
        _ => ("tools", "deny", "禁用工具"),
    };

    private static bool IsText(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.String;

    private static (ClawSetting Setting, JsonNode Recommended) Evaluate(JsonObject root, ClawSettingId id)
    {
        var (section, key, title) = Describe(id);
        // A missing section, or a section that is not an object, reads as unset.
        var current = (root[section] as JsonObject)?[key];
        var path = section + "." + key;
        var currentValue = current is null ? "未设置" : current.ToJsonString();
        JsonNode recommended;
        bool met;
        var error = "";
        switch (id)
        {
            case ClawSettingId.SessionReset:
                if (current is not null and not JsonObject) error = path + " 应为对象。";
                // Met only when mode is the string "none". As a JSON merge patch, the recommended
                // object changes only mode, so other keys such as atHour stay.
                met = IsText((current as JsonObject)?["mode"]) && current!["mode"]!.GetValue<string>() == "none";
                recommended = new JsonObject { ["mode"] = "none" };
                break;
            case ClawSettingId.DirectScope:
                var isText = IsText(current);
                if (current is not null && !isText) error = path + " 应为字符串。";
                met = isText && current!.GetValue<string>() == DirectScope;
                recommended = DirectScope;
                break;
            case ClawSettingId.TypeResets or ClawSettingId.ChannelResets:
                var map = current as JsonObject;
                // Each override must itself be an object. On error the map is dropped, so the
                // recommended value is {} and nothing below is copied.
                if (current is not null && (map is null || map.Any(p => p.Value is not JsonObject))) { error = path + " 应为由对象组成的映射。"; map = null; }
                if (current is null) currentValue = "未设置（没有覆盖项）";
                else if (map?.Count == 0) currentValue = "{}（没有覆盖项）";
                // An unset map counts as met, since there are no overrides to reset. A mode that
                // is not the text "none" does not match.
                met = error.Length == 0 && (map is null || map.All(p => p.Value!["mode"]?.ToString() == "none"));
                var items = new JsonObject();
                // Each override keeps its other keys and only gets mode "none". For example,
                // {"group":{"mode":"idle"}} becomes {"group":{"mode":"none"}}.
                foreach (var (name, item) in map ?? [])
                {
                    var copy = (JsonObject)item!.DeepClone();
                    copy["mode"] = "none";
                    items[name] = copy;
                }
                recommended = items;
                break;
            default:
                var list = current as JsonArray;
                if (current is not null && (list is null || list.Any(t => !IsText(t)))) { error = path + " 应为字符串数组。"; list = null; }
                // Met only when "gateway" is already listed. An unset list is not met.
                met = error.Length == 0 && list?.Any(t => t!.GetValue<string>() == "gateway") == true;
                var denied = new JsonArray();
                // A merge patch replaces an array whole, so existing entries are copied first. For
                // example, ["exec"] becomes ["exec","gateway"].
                foreach (var tool in list ?? []) denied.Add(tool!.DeepClone());
                if (!met) denied.Add("gateway");
                recommended = denied;
                break;
        }
        return (new(id, title, currentValue, recommended.ToJsonString(), met ? "符合推荐" : "可应用推荐值", met, error), recommended);
    }
}
