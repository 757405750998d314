using System.Globalization;
using System.Text.RegularExpressions;
using Privevio.NicState.Contracts;
using Privevio.NicState.Validation;

namespace Privevio.NicState.Storage;

public sealed class StorageLayout
{
    public const string RestoreDir = "復元用";
    public const string CurrentDir = "現在状態";
    public const string ProfileDir = "顧客設定";
    public const string IncidentDir = "未解決事象";
    public const string KeepSubDir = "維持";
    public const string OperationSubDir = "作業中";
    public const string LatestFile = "latest.json";

    public static readonly IReadOnlyList<string> TopDirectories = new[] { RestoreDir, CurrentDir, ProfileDir, IncidentDir };

    public string BasePath { get; }

    public StorageLayout(string basePath)
    {
        // A relative base would depend on the current directory. GetFullPath normalizes the
        // accepted value.
        if (string.IsNullOrWhiteSpace(basePath) || !Path.IsPathRooted(basePath))
            throw new ArgumentException("保存基点は絶対パスで指定してください。", nameof(basePath));
        BasePath = Path.GetFullPath(basePath);
    }

    public string RestoreRef(string pcId, string toolId, DateTimeOffset capturedAt)
    {
        RequireUuid(pcId, nameof(pcId));
        if (!ToolIds.IsAllowed(toolId))
            throw new ArgumentException("許可されていないツール識別子 '" + toolId + "'", nameof(toolId));
        // The name has the form toolId_yyyyMMddTHHmmss.fffffffZ.json. Fixed width means ordinal
        // order matches time order.
        return $"{RestoreDir}/{pcId}/{toolId}_{FileStamp(capturedAt)}.json";
    }

    /// <summary>
    /// Converting to UTC makes the same instant give the same name under any offset.
    /// </summary>
    public static string FileStamp(DateTimeOffset at)
        => at.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss.fffffff'Z'", CultureInfo.InvariantCulture);

    public string CurrentLatestRef(string pcId, string nicId)
    {
        RequireUuid(pcId, nameof(pcId));
        RequireUuid(nicId, nameof(nicId));
        return $"{CurrentDir}/{pcId}/{nicId}/{LatestFile}";
    }

    public string KeepRef(string pcId, string nicId, string purposeKey)
    {
        RequireUuid(pcId, nameof(pcId));
        RequireUuid(nicId, nameof(nicId));
        // At most 80 characters and no slash, so the key stays a single file name. \z, unlike $,
        // also refuses a trailing newline.
        if (!Regex.IsMatch(purposeKey, @"^[A-Za-z0-9_.-]{1,80}\z"))
            throw new ArgumentException("用途キーが不正", nameof(purposeKey));
        return $"{CurrentDir}/{pcId}/{nicId}/{KeepSubDir}/{purposeKey}.json";
    }

    /// <summary>
    /// Hashing keeps customer text out of the path. Equal tuples under SameTuple map to one file.
    /// </summary>
    public string ProfileRef(CustomerProfile profile) => $"{ProfileDir}/{CustomerKey.FileName(profile)}";

    public string IncidentRef(string pcId, string issueId)
    {
        RequireUuid(pcId, nameof(pcId));
        RequireUuid(issueId, nameof(issueId));
        return $"{IncidentDir}/{pcId}/{issueId}.json";
    }

    public string OperationRef(string pcId, string operationId)
    {
        RequireUuid(pcId, nameof(pcId));
        RequireUuid(operationId, nameof(operationId));
        return $"{CurrentDir}/{pcId}/{OperationSubDir}/{operationId}.json";
    }

    public string OperationsDirRef(string pcId)
    {
        RequireUuid(pcId, nameof(pcId));
        return $"{CurrentDir}/{pcId}/{OperationSubDir}";
    }

    public string IncidentsDirRef(string pcId)
    {
        RequireUuid(pcId, nameof(pcId));
        return $"{IncidentDir}/{pcId}";
    }

    public string ResolveInside(string relativeRef)
    {
        if (!RelativeRef.IsSafe(relativeRef, out var reason))
            throw new StorageException("相対参照が不正です(" + reason + "): " + relativeRef);
        // Slashes are swapped only after IsSafe has refused backslashes, so no separator comes
        // from the input.
        var full = Path.GetFullPath(Path.Combine(BasePath, relativeRef.Replace('/', Path.DirectorySeparatorChar)));
        EnsureInside(full);
        return full;
    }

    public string ResolveDirectoryInside(string relativeDirRef)
    {
        // Directory refs do not end in .json, so they get this lighter check. ".." anywhere is
        // refused, and EnsureInside still applies.
        if (string.IsNullOrEmpty(relativeDirRef) || relativeDirRef.Contains("..") || relativeDirRef.Contains('\\') || relativeDirRef.Contains(':') || Path.IsPathRooted(relativeDirRef))
            throw new StorageException("相対ディレクトリ参照が不正です: " + relativeDirRef);
        var full = Path.GetFullPath(Path.Combine(BasePath, relativeDirRef.Replace('/', Path.DirectorySeparatorChar)));
        EnsureInside(full);
        return full;
    }

    // 保存基点の内側であること、途中に再解析ポイントがないことを確かめる。
    private void EnsureInside(string full)
    {
        // The trailing separator stops "base2" from passing as inside "base". The base itself also
        // fails, so every ref must lie beneath it.
        var prefix = BasePath.EndsWith(Path.DirectorySeparatorChar) ? BasePath : BasePath + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new StorageException("保存基点の外を参照しています: " + full);
        var current = BasePath;
        foreach (var segment in full.Substring(prefix.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            // Components past the first missing one cannot exist yet, so the walk stops there.
            if (!File.Exists(current) && !Directory.Exists(current))
                break;
            // A junction or symbolic link could point outside the base even though the prefix
            // check passed.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new StorageException("再解析ポイントを含む参照は使いません: " + current);
        }
    }

    private static void RequireUuid(string value, string name)
    {
        if (!RecordValidator.IsUuid(value))
            throw new ArgumentException("小文字UUIDが必要です。", name);
    }
}
