using System.Text;
using Privevio.NicState.Coordination;
using Privevio.NicState.Json;

namespace Privevio.NicState.Storage;

public sealed class FileRecordStore : IRecordStore
{
    /// <summary>
    /// These are Windows recall-on-access and recall-on-open attribute bits, which FileAttributes
    /// has no member for.
    /// </summary>
    private const int RecallOnDataAccess = 0x400000;
    private const int RecallOnOpen = 0x40000;

    public StorageLayout Layout { get; }

    public FileRecordStore(StorageLayout layout)
    {
        Layout = layout;
    }

    public bool Exists(string relativeRef) => File.Exists(Layout.ResolveInside(relativeRef));

    public byte[] Read(string relativeRef)
    {
        var path = Layout.ResolveInside(relativeRef);
        if (!File.Exists(path))
            throw new StorageException("記録がありません: " + relativeRef);
        // The check runs before reading, so a file whose content is not local is refused rather
        // than read.
        RejectPlaceholder(path);
        var bytes = File.ReadAllBytes(path);
        // The BOM is stripped only for the check. The raw bytes, BOM included, are returned, which
        // is what ReplaceIfUnchanged compares.
        StrictJson.Precheck(StrictJson.StripBom(bytes));
        return bytes;
    }

    // 既存の記録は上書きしない。
    public void WriteNew(string relativeRef, byte[] utf8)
    {
        using (EnterWrite(relativeRef))
        {
            var path = Layout.ResolveInside(relativeRef);
            // This check runs under the lock, but File.Move still fails if the target appears
            // meanwhile. The catch reports that as a collision, not a general error.
            if (File.Exists(path))
                throw new RecordExistsException("同名の記録が既にあります(上書きしません): " + relativeRef);
            var temp = WriteTemp(path, utf8);
            try
            {
                try
                {
                    File.Move(temp, path);
                }
                catch (IOException e) when (File.Exists(path))
                {
                    throw new RecordExistsException("同名の記録が同時に作られました(上書きしません): " + relativeRef + " / " + e.Message);
                }
                VerifyPublished(path, utf8, relativeRef);
                // A .prev left by an earlier interrupted replace is removed only after the new
                // content is verified.
                if (File.Exists(path + ".prev"))
                    File.Delete(path + ".prev");
            }
            finally
            {
                // After a successful move the temp file is gone, so this only cleans up failures.
                TryDelete(temp);
            }
        }
    }

    public void Replace(string relativeRef, byte[] utf8)
    {
        using (EnterWrite(relativeRef))
        {
            ReplaceCore(relativeRef, utf8);
        }
    }

    public void ReplaceIfUnchanged(string relativeRef, byte[] expected, byte[] utf8)
    {
        using (EnterWrite(relativeRef))
        {
            // The compare and the replace happen under the same lock, so no write can slip in
            // between. Read throws if the record is missing.
            if (!Read(relativeRef).AsSpan().SequenceEqual(expected))
                throw new StorageException("記録が更新されています。再取得してやり直してください: " + relativeRef);
            ReplaceCore(relativeRef, utf8);
        }
    }

    private IDisposable EnterWrite(string relativeRef)
    {
        // Uppercasing the full path makes case variants of one file share a lock. Hashing gives a
        // fixed-length key free of path characters.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Layout.ResolveInside(relativeRef).ToUpperInvariant())));
        return new LocalRegistrationLock("Global\\PRIVEVIO.NicState.Store.").Enter(key, TimeSpan.FromSeconds(10));
    }

    private void ReplaceCore(string relativeRef, byte[] utf8)
    {
        var path = Layout.ResolveInside(relativeRef);
        var temp = WriteTemp(path, utf8);
        try
        {
            // The old file is kept as .prev until the new one is verified. A surviving .prev
            // therefore means verification failed or the process stopped midway.
            if (File.Exists(path))
                File.Replace(temp, path, path + ".prev", true);
            else
                File.Move(temp, path);
            VerifyPublished(path, utf8, relativeRef);
            if (File.Exists(path + ".prev"))
                File.Delete(path + ".prev");
        }
        finally
        {
            TryDelete(temp);
        }
    }

    public bool Delete(string relativeRef)
    {
        using (EnterWrite(relativeRef))
        {
            var path = Layout.ResolveInside(relativeRef);
            if (!File.Exists(path))
            {
                // A missing record still has its leftover .prev cleared, and the method reports
                // false.
                if (File.Exists(path + ".prev"))
                    File.Delete(path + ".prev");
                return false;
            }
            // The backup goes first, so no .prev outlives its record.
            if (File.Exists(path + ".prev"))
                File.Delete(path + ".prev");
            File.Delete(path);
            if (File.Exists(path))
                throw new StorageException("削除できませんでした: " + relativeRef);
            return true;
        }
    }

    public IReadOnlyList<string> List(string relativeDirRef)
    {
        var dir = Layout.ResolveDirectoryInside(relativeDirRef);
        if (!Directory.Exists(dir))
            return Array.Empty<string>();
        // Temp files end in .tmp and backups in .prev, so neither is listed. Ordinal sorting makes
        // the order repeatable.
        return Directory.EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly)
            .Where(f => !f.EndsWith(".prev", StringComparison.OrdinalIgnoreCase))
            .Select(f => relativeDirRef.TrimEnd('/') + "/" + Path.GetFileName(f))
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }

    // 一時ファイルへ書き、読み戻して一致を確かめてから返す。
    private string WriteTemp(string finalPath, byte[] utf8)
    {
        // Empty or malformed JSON is rejected before any file is created.
        if (utf8.Length == 0)
            throw new StorageException("空の記録は保存しません。");
        StrictJson.Precheck(StrictJson.StripBom(utf8));
        var dir = Path.GetDirectoryName(finalPath)!;
        Directory.CreateDirectory(dir);
        // The temp file sits in the target's directory so Move and Replace stay on one volume.
        // CreateNew with a GUID never reuses an existing file.
        var temp = Path.Combine(dir, Path.GetFileName(finalPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                stream.Write(utf8, 0, utf8.Length);
                // The data is flushed to disk before being read back, so the comparison checks
                // what was actually written.
                stream.Flush(true);
                stream.Position = 0;
                var readBack = new byte[utf8.Length];
                if (stream.Read(readBack, 0, readBack.Length) != utf8.Length || stream.Length != utf8.Length || !readBack.AsSpan().SequenceEqual(utf8))
                    throw new StorageException("一時ファイルの読戻しが書込み内容と一致しません。設定変更へ進めません。");
            }
            return temp;
        }
        catch (Exception e) when (e is not StorageException)
        {
            TryDelete(temp);
            throw new StorageException("記録を書き込めませんでした(" + e.GetType().Name + "): " + e.Message, e);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// The comparison is byte for byte, so a published file that differs even by its BOM fails.
    /// </summary>
    private static void VerifyPublished(string path, byte[] expected, string relativeRef)
    {
        var bytes = File.ReadAllBytes(path);
        if (!bytes.AsSpan().SequenceEqual(expected))
            throw new StorageException("公開先の読戻しが書込み内容と一致しません: " + relativeRef);
        StrictJson.Precheck(StrictJson.StripBom(bytes));
    }

    private static void RejectPlaceholder(string path)
    {
        var attributes = File.GetAttributes(path);
        if (((int)attributes & (RecallOnDataAccess | RecallOnOpen)) != 0 || (attributes & FileAttributes.Offline) != 0)
            throw new StorageException("クラウドのみ(未ダウンロード)の記録は使えません。同期を待ってください: " + path);
    }

    /// <summary>
    /// Errors are swallowed so cleanup never hides the exception that triggered it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
