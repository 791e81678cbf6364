using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObtaRix.Desktop;

internal sealed partial class ShellStore
{
    /// <summary>
    /// The fields a stored shop may carry. Load adds avatarIndex, sessionShopId, accountKey and the
    /// catalog fields to its copy only, so they are not accepted here.
    /// </summary>
    private static readonly HashSet<string> ShopFields = ["id", "name", "platform", "shopId", "auto", "hidden"];

    /// <summary>
    /// Checks one section of the state, from disk or from a page. Only the five known sections are
    /// accepted; any other shape throws invalid_payload.
    /// </summary>
    private static void Validate(string section, JsonNode? data)
    {
        switch (section)
        {
            case "shops":
                if (data is not JsonObject shops || shops.Count != 2 || shops["items"] is not JsonArray items ||
                    !IsInt(shops["selectedId"], out var selected) || selected < 0)
                    throw Invalid("店铺列表格式无效。");
                if (items.Count > 200) throw Invalid("本机店铺已超过可保存数量。");
                var ids = new HashSet<int>();
                foreach (var node in items)
                {
                    if (node is not JsonObject shop || shop.Any(field => !ShopFields.Contains(field.Key)) ||
                        !IsInt(shop["id"], out var id) || id <= 0 || !ids.Add(id) ||
                        !IsText(shop["platform"], out var platform) || string.IsNullOrWhiteSpace(platform) ||
                        !IsText(shop["shopId"], out var mall) || mall != "未获取" && !IsMallId(mall) ||
                        shop["auto"]?.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False) ||
                        shop["hidden"]?.GetValueKind() is not (null or JsonValueKind.True or JsonValueKind.False))
                        throw Invalid("店铺资料格式无效。");
                    if (!IsText(shop["name"], out var name) || string.IsNullOrWhiteSpace(name) || name.Length > 80 ||
                        name.Any(char.IsControl))
                        throw Invalid("店铺名称不能为空，且不能超过 80 个字符。");
                }
                if (selected != 0 && !ids.Contains(selected)) throw Invalid("选中的店铺不存在。");
                return;
            case "connection":
                if (data is not JsonObject connection || connection.Count != 2 ||
                    !IsText(connection["proxyUrl"], out var proxy) ||
                    !IsInt(connection["timeoutSeconds"], out var timeout))
                    throw Invalid("连接偏好格式无效。");
                if (proxy.Length > 0 && !ShopBrowser.IsProxyUri(proxy, out _))
                    throw Invalid("代理地址须为 http、https 或 socks5 地址，且不含账号和路径。");
                if (timeout is < 1 or > 300) throw Invalid("超时时间须在 1–300 秒之间。");
                return;
            case "favorites" or "usage":
                if (data is not JsonArray tools ||
                    tools.Any(tool => !IsText(tool, out var name) || !Tools.Contains(name)) ||
                    tools.Select(tool => tool!.GetValue<string>()).Distinct().Count() != tools.Count)
                    throw Invalid("工具列表无效。");
                return;
            case "browser":
                if (!IsText(data, out var path) || !Path.IsPathFullyQualified(path) ||
                    Path.GetFileName(path).ToLowerInvariant() is not ("chrome.exe" or "msedge.exe"))
                    throw Invalid("请选择 Chrome 或 Edge 的程序路径。");
                return;
            default:
                throw Invalid("未知的配置分区。");
        }
    }

    private static ShellException Invalid(string message) => new("invalid_payload", message);

    private static bool IsInt(JsonNode? node, out int value)
    {
        value = 0;
        return node is JsonValue number && number.GetValueKind() == JsonValueKind.Number && number.TryGetValue(out value);
    }

    private static bool IsText(JsonNode? node, out string text)
    {
        text = "";
        return node is JsonValue value && value.GetValueKind() == JsonValueKind.String && value.TryGetValue(out text!);
    }
}
