using System;
using System.Collections.Generic;
using System.Linq;

namespace Privevio.NicState.Contracts;

/// <summary>
/// プロファイルが持てる NIC 作業上の役割の列挙値（§4.4 表 E・§6.2.2 基本情報）。値は docs/spec.md §4.4 と一致させる。
/// </summary>
public static class NicRoles
{
    /// <summary>指定値がこの列挙に含まれるか。</summary>
    public static bool IsValid(string v) => v is not null && All.Contains(v, StringComparer.Ordinal);

    /// <summary>この列挙の全値（§4.4 表 E・§6.2.2）。</summary>
    public static readonly IReadOnlyList<string> All = new[] { "PrimaryLAN", "VoIPDedicated", "MaintenancePort", "SecondaryLAN" };
}
