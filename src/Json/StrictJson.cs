/*
 * Reading runs StripBom, then Open, which rejects oversized input, a non-object root, excessive
 * depth and duplicate keys, then Bind, which checks for forbidden nulls on the parsed tree before
 * it deserializes the same bytes with Options. ParseRecord first picks the concrete record type
 * from the kind property. Writing serializes by runtime type with the same options and leaves out
 * null properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Json;

/// <summary>
/// 契約記録の厳格な JSON 読み書き。未知キー・重複キー・必須欠落・許されない null を拒否し、
/// 書いた記録は読み戻して再び書くと同じバイト列になる。
/// </summary>
public static class StrictJson
{
    /// <summary>
    /// This is the UTF-8 byte order mark; input may carry it, but SerializeToBytes never emits it.
    /// </summary>
    private static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>読み書き共通の設定。</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = ContractLimits.MaxJsonDepth,
    };

    /// <summary>
    /// Only one leading mark is removed, and input without a mark is returned as the same array,
    /// not a copy.
    /// </summary>
    public static byte[] StripBom(byte[] bytes) => bytes.AsSpan().StartsWith(Bom) ? bytes[Bom.Length..] : bytes;

    /// <summary>大きさ・形(1つのオブジェクト)・深さだけを確かめる。</summary>
    public static void Precheck(byte[] bytes) => Open(bytes).Dispose();

    /// <summary>kind で型を選んで記録を読む。</summary>
    public static RecordBase ParseRecord(byte[] bytes)
    {
        var body = StripBom(bytes);
        using var document = Open(body);
        // A missing or non-string kind becomes null and falls through to the throwing arm below.
        var kind = document.RootElement.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        var type = kind switch
        {
            RecordKinds.Restore => typeof(RestoreRecord),
            RecordKinds.Current => typeof(CurrentRecord),
            RecordKinds.Incident => typeof(IncidentRecord),
            RecordKinds.Operation => typeof(OperationRecord),
            _ => throw new JsonException($"記録種別 '{kind}' は読めません。"),
        };
        // The document serves only the null check; the body bytes are deserialized a second time.
        return (RecordBase)Bind(document, body, type);
    }

    public static T Parse<T>(byte[] bytes)
    {
        var body = StripBom(bytes);
        using var document = Open(body);
        return (T)Bind(document, body, typeof(T));
    }

    /// <summary>実行時の型で、BOM なしの UTF-8 として書く。</summary>
    public static byte[] SerializeToBytes(object value) => JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Options);

    private static JsonDocument Open(byte[] bytes)
    {
        // The limit applies to the bytes as passed in: after the BOM is stripped for ParseRecord
        // and Parse, but including it for Precheck.
        if (bytes.Length > ContractLimits.MaxRecordBytes)
            throw new JsonException($"記録が {ContractLimits.MaxRecordBytes} バイトを超えています。");
        var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = ContractLimits.MaxJsonDepth, AllowDuplicateProperties = false });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            // The document is disposed here because the caller never receives it on this path.
            document.Dispose();
            throw new JsonException("記録は1つのJSONオブジェクトでなければなりません。");
        }
        return document;
    }

    private static object Bind(JsonDocument document, byte[] body, Type type)
    {
        ContractNulls.CheckJson(document.RootElement, type);
        return JsonSerializer.Deserialize(body, type, Options) ?? throw new JsonException("記録が空です。");
    }
}
