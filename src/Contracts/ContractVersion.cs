/*
 * Holds the current contract version as a compile-time string constant.
 */
namespace Privevio.NicState.Contracts;

public static class ContractVersion
{
    public const string Current = "1.0.0";
}
