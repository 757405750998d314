using System.Text.Json;
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Json;

// 保存物の JSON と読み込んだ値の両方で、許されない null を探す。
internal static class ContractNulls
{
    /// <summary>
    /// Throws on the first forbidden null. It only descends into List&lt;&gt;, Item&lt;&gt; and
    /// public properties whose camelCase name matches a JSON property. Unmatched JSON properties
    /// and scalar values are not inspected.
    /// </summary>
    public static void CheckJson(JsonElement json, Type type, string path = "$")
    {
        if (json.ValueKind == JsonValueKind.Null)
            throw new JsonException($"{path}: nullは許可されていません。");

        if (json.ValueKind == JsonValueKind.Array && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var elementType = type.GetGenericArguments()[0];
            var index = 0;
            foreach (var element in json.EnumerateArray())
                CheckJson(element, elementType, $"{path}/{index++}");
            return;
        }

        if (json.ValueKind != JsonValueKind.Object)
            return;

        if (IsItem(type))
        {
            var valueType = type.GetGenericArguments()[0];
            foreach (var property in json.EnumerateObject())
            {
                // 確定済みのブリッジ所属は「所属なし」を null で表す。
                if (property.Name == "value"
                    && property.Value.ValueKind == JsonValueKind.Null
                    && valueType == typeof(BridgeMembership)
                    && json.TryGetProperty("status", out var status)
                    && status.ValueKind == JsonValueKind.String
                    && status.GetString() == "known")
                    continue;
                // Item fields other than "value" are treated as strings, which here means only a
                // null is rejected.
                CheckJson(property.Value, property.Name == "value" ? valueType : typeof(string), $"{path}/{property.Name}");
            }
            return;
        }

        foreach (var property in json.EnumerateObject())
        {
            var target = type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(p => JsonNamingPolicy.CamelCase.ConvertName(p.Name) == property.Name);
            if (target is not null)
                CheckJson(property.Value, target.PropertyType, $"{path}/{property.Name}");
        }
    }

    /// <summary>
    /// Unlike CheckJson, this collects every null path instead of stopping. An empty list means
    /// nothing was found.
    /// </summary>
    public static IReadOnlyList<string> CheckObject(object? value, string path = "$")
    {
        var errors = new List<string>();
        Walk(value, path, errors);
        return errors;
    }

    private static void Walk(object? value, string path, List<string> errors)
    {
        if (value is null)
        {
            errors.Add($"{path}: nullは許可されていません。");
            return;
        }
        var type = value.GetType();
        // Strings must stop here, because a string is also an IEnumerable and would otherwise be
        // walked character by character.
        if (value is string || type.IsValueType)
            return;

        if (IsItem(type))
        {
            // Items that are not "known" are skipped, so they may hold a null value.
            if (type.GetProperty("Status")!.GetValue(value) as string != "known")
                return;
            var inner = type.GetProperty("Value")!.GetValue(value);
            if (inner is null && type.GetGenericArguments()[0] == typeof(BridgeMembership))
                return;
            Walk(inner, path + "/value", errors);
            return;
        }

        if (value is System.Collections.IEnumerable list)
        {
            var index = 0;
            foreach (var item in list)
                Walk(item, $"{path}/{index++}", errors);
            return;
        }

        foreach (var p in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            // Indexers are skipped, because GetValue without arguments would throw for them.
            if (p.GetIndexParameters().Length != 0)
                continue;
            var propertyValue = p.GetValue(value);
            // 現在状態・未解決事象ではツール識別子とツール版の欠落を許す。
            var optional = propertyValue is null
                && (value is CurrentRecord || value is IncidentRecord)
                && (p.Name == "ToolId" || p.Name == "ToolVersion");
            if (!optional)
                Walk(propertyValue, path + "/" + JsonNamingPolicy.CamelCase.ConvertName(p.Name), errors);
        }
    }

    private static bool IsItem(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Item<>);
}
