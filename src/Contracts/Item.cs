/*
 * Defines a three-state wrapper for collected values, plus the JSON converter that enforces its
 * shape. Each item is either known with a value, or unknown or notApplicable with a reason. The
 * converter factory is attached through the attribute on Item<T> and builds a typed reader and
 * writer for each value type. Reading accepts only an object with at most one each of status,
 * value and reason, then checks that the keys present fit the status, so a missing reading cannot
 * arrive disguised as false or empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privevio.NicState.Contracts;

public static class ItemStatus
{
    public const string Known = "known";
    public const string Unknown = "unknown";
    public const string NotApplicable = "notApplicable";

    /// <summary>
    /// Uses exact ordinal comparison against the three constants, so different casing such as
    /// "Known" and null both return false.
    /// </summary>
    public static bool IsValid(string value)
        => value == Known || value == Unknown || value == NotApplicable;
}

/// <summary>
/// 取得項目。
/// 状態はknown / unknown / notApplicable の3つで固定する(未取得をfalseや空で捏造しない)。
/// </summary>
[JsonConverter(typeof(ItemConverterFactory))]
public sealed class Item<T>
{
    public required string Status { get; init; }
    public T? Value { get; init; }
    public string? Reason { get; init; }

    public bool IsKnown => Status == ItemStatus.Known;

    public static Item<T> Known(T value) => new() { Status = ItemStatus.Known, Value = value };
    public static Item<T> Unknown(string reason) => new() { Status = ItemStatus.Unknown, Reason = reason };
    public static Item<T> NotApplicable(string reason) => new() { Status = ItemStatus.NotApplicable, Reason = reason };

    /// <summary>
    /// Unknown("timeout") prints as "unknown:timeout", while a known item prints its Value through
    /// interpolation.
    /// </summary>
    public override string ToString()
        => IsKnown ? $"known:{Value}" : $"{Status}:{Reason}";
}

public sealed class ItemConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Item<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // Item<T> has exactly one type argument, so index 0 is T; for Item<int> this creates
        // ItemConverter<int>.
        var valueType = typeToConvert.GetGenericArguments()[0];
        return (JsonConverter)Activator.CreateInstance(typeof(ItemConverter<>).MakeGenericType(valueType))!;
    }

    private sealed class ItemConverter<T> : JsonConverter<Item<T>>
    {
        /// <summary>
        /// With HandleNull set, a JSON null reaches Read instead of becoming a null item, and it
        /// then fails the StartObject check.
        /// </summary>
        public override bool HandleNull => true;

        public override Item<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("取得項目はオブジェクトでなければなりません。");

            string? status = null;
            string? reason = null;
            var hasValue = false;
            T? value = default;

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                    break;
                if (reader.TokenType != JsonTokenType.PropertyName)
                    throw new JsonException("取得項目の形が不正です。");

                // status / value / reason 以外のキー、重複キーは読み込み層で拒否する。
                var key = reader.GetString()!;
                // Moves from the property name onto its value token, which each case below then
                // checks.
                reader.Read();
                switch (key)
                {
                    case "status":
                        if (status != null)
                            throw new JsonException("statusが重複しています。");
                        if (reader.TokenType != JsonTokenType.String)
                            throw new JsonException("statusは文字列です。");
                        status = reader.GetString();
                        break;
                    case "value":
                        if (hasValue)
                            throw new JsonException("valueが重複しています。");
                        hasValue = true;
                        // value: null を許すのはブリッジ非所属だけ(BridgeMembership)。
                        if (reader.TokenType == JsonTokenType.Null && typeof(T) != typeof(BridgeMembership))
                            throw new JsonException("value:nullはブリッジ非所属だけに許可します。");
                        // Deserialize consumes the whole nested value and leaves the reader on its
                        // last token, so the loop's next Read lands on the following property or
                        // EndObject.
                        value = reader.TokenType == JsonTokenType.Null
                            ? default
                            : JsonSerializer.Deserialize<T>(ref reader, options);
                        break;
                    case "reason":
                        if (reason != null)
                            throw new JsonException("reasonが重複しています。");
                        if (reader.TokenType != JsonTokenType.String)
                            throw new JsonException("reasonは文字列です。");
                        reason = reader.GetString();
                        break;
                    default:
                        throw new JsonException($"取得項目に未知のキー '{key}' があります。");
                }
            }

            // A missing status leaves null, which matches none of the constants, so it is rejected
            // here along with unrecognised strings.
            if (!ItemStatus.IsValid(status!))
                throw new JsonException($"statusの値 '{status}' は許可されていません。");

            switch (status)
            {
                case ItemStatus.Known:
                    // The value key must be present; it may hold null only for BridgeMembership,
                    // because the null check in the value case has already run.
                    if (!hasValue)
                        throw new JsonException("knownの項目にはvalueが必要です。");
                    if (reason != null)
                        throw new JsonException("knownの項目にreasonは持たせられません。");
                    return new Item<T> { Status = ItemStatus.Known, Value = value };
                default:
                    if (hasValue)
                        throw new JsonException($"{status}の項目にvalueは持たせられません(未取得をfalseや空で捏造しない)。");
                    // Reason must be non-empty and no longer than ContractLimits.MaxReasonLength,
                    // so an empty string or a missing key is refused.
                    if (string.IsNullOrEmpty(reason) || reason.Length > ContractLimits.MaxReasonLength)
                        throw new JsonException($"{status}の項目にはreason(1〜256文字)が必要です。");
                    return new Item<T> { Status = status!, Reason = reason };
            }
        }

        /// <summary>
        /// Writes status first, then value for known items or reason otherwise, which is the key
        /// set Read requires for each status.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Item<T> item, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("status", item.Status);
            if (item.IsKnown)
            {
                writer.WritePropertyName("value");
                if (item.Value is null)
                    writer.WriteNullValue();
                else
                    JsonSerializer.Serialize(writer, item.Value, options);
            }
            else
            {
                writer.WriteString("reason", item.Reason ?? "");
            }
            writer.WriteEndObject();
        }
    }
}
