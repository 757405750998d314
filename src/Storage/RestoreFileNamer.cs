namespace Privevio.NicState.Storage;

public sealed class RestoreFileNamer
{
    private readonly IRecordStore _store;
    private readonly IClock _clock;

    public int MaxAttempts { get; init; } = 5;

    public RestoreFileNamer(IRecordStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
    }

    // 同名が既にあれば時刻を取り直して名前を作り直す。
    public (string RelativeRef, DateTimeOffset CapturedAt) Publish(string pcId, string toolId, Func<DateTimeOffset, byte[]> bodyFor)
    {
        // Only RecordExistsException is retried; every other failure propagates at once. The body
        // is rebuilt for each attempt with the same timestamp as its name.
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            var capturedAt = _clock.UtcNow;
            var relativeRef = _store.Layout.RestoreRef(pcId, toolId, capturedAt);
            try
            {
                _store.WriteNew(relativeRef, bodyFor(capturedAt));
                return (relativeRef, capturedAt);
            }
            catch (RecordExistsException)
            {
                // The 1 ms pause lets the clock move on, and the stamp's 100 ns resolution then
                // yields a new name.
                Thread.Sleep(1);
            }
        }
        throw new StorageException($"復元用ファイル名が {MaxAttempts} 回連続で衝突しました。変更を開始しません。");
    }
}

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public sealed class GuidIdSource : IIdSource
{
    public string NewId() => Guid.NewGuid().ToString("D").ToLowerInvariant();
}
