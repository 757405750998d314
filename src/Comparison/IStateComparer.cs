/*
 * Contract for comparing expected and actual NIC snapshots over named fields.
 */
using Privevio.NicState.Contracts;

namespace Privevio.NicState.Comparison;

/// <summary>期待状態と実状態の比較。</summary>
public interface IStateComparer
{
    ComparisonResult Compare(NicSnapshot expected, NicSnapshot actual, IReadOnlyList<string> fields);
}
