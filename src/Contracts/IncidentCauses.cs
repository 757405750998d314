using System;
using System.Collections.Generic;
using System.Linq;

namespace Privevio.NicState.Contracts;

/// <summary>
/// §6.2.1 incident.json の不具合原因列挙。値は docs/spec.md §6.2.1 の camelCase 表記と一致させる。
/// </summary>
public static class IncidentCauses
{
    /// <summary>起動時点で未解決 apply 操作が残っていた（旧プロセス異常終了など）。</summary>
    public const string AbnormalExit = "abnormalExit";

    /// <summary>変更適用の途中で失敗し、ロールバックの対象が一部に限られた。</summary>
    public const string PartialFailure = "partialFailure";

    /// <summary>プロファイルと復旧点の整合性検査に失敗した。</summary>
    public const string Mismatch = "mismatch";

    /// <summary>プロファイルか復旧点のいずれか一方だけが残り、整合した状態を作れない。</summary>
    public const string UnknownState = "unknownState";

    /// <summary>保存領域の書込み・同期に失敗した。</summary>
    public const string StorageFailure = "storageFailure";

    /// <summary>適用開始の前提条件が満たされず変更に入れなかった。</summary>
    public const string ProcessNotStopped = "processNotStopped";

    /// <summary>復旧点の削除に失敗した。</summary>
    public const string DeleteFailed = "deleteFailed";

    /// <summary>指定値がこの列挙に含まれるか。</summary>
    public static bool IsValid(string v) => v is not null && All.Contains(v, StringComparer.Ordinal);

    /// <summary>この列挙の全値（§6.2.1 不具合原因コード）。</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        AbnormalExit, PartialFailure, Mismatch, UnknownState, StorageFailure, ProcessNotStopped, DeleteFailed,
    };
}
