/*
 * Converts to UTC first, so 09:00+09:00 and 00:00Z give the same 28-character stamp.
 */
using System.Globalization;

namespace Privevio.NicState.Utilities;

/// <summary>記録に書く日時の文字列(ISO 8601・UTC・小数7桁・末尾Z)。</summary>
public static class UtcStamp
{
    public static string Format(DateTimeOffset at)
        => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
}
