/*
 * Holds the contract's upper bounds as constants: the revision ceiling, record size, JSON depth,
 * target NIC count, per-family address, route and DNS list sizes, and string lengths. Only the
 * values are defined here; they are enforced by the code that reads them.
 */
namespace Privevio.NicState.Contracts;

/// <summary>契約の上限値。</summary>
public static class ContractLimits
{
    /// <summary>JavaScriptのNumber.isSafeIntegerの上界(2^53-1)。</summary>
    public const long MaxRevision = 9007199254740991L;

    /// <summary>1レコードのUTF-8バイト数の上限。4MiB。</summary>
    public const int MaxRecordBytes = 4_194_304;

    /// <summary>JSONのネスト深さの上限。</summary>
    public const int MaxJsonDepth = 32;

    /// <summary>対象NIC数の上限。</summary>
    public const int MaxTargetNics = 32;

    public const int MaxManualAddressesPerFamily = 256;
    public const int MaxManualRoutesPerFamily = 4096;
    public const int MaxDnsServersPerFamily = 64;
    public const int MaxDisplayNameLength = 128;
    public const int MaxReasonLength = 256;
    public const int MaxRelativeRefLength = 512;
}
