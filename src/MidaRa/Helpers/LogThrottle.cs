/*
 * Rate-limits log lines per key with a lock-free, process-wide table of last-logged UTC times;
 * keys are never removed.
 */
using System.Collections.Concurrent;

namespace MidaRa.Helpers
{
    /// <summary>Lets a repeated log line through at most once per interval and key.</summary>
    public static class LogThrottle
    {
        private static readonly ConcurrentDictionary<string, DateTime> LastLogged = new(StringComparer.Ordinal);

        public static bool ShouldLog(string key) => ShouldLog(key, TimeSpan.FromMinutes(10));

        public static bool ShouldLog(string key, TimeSpan interval)
        {
            var now = DateTime.UtcNow;
            // A failed TryAdd or TryUpdate means another thread changed the key first, so the loop
            // retries with the same now. With 10 minutes, logging at 0 passes, 5 minutes is
            // refused and 10 minutes passes again.
            while (true)
            {
                if (!LastLogged.TryGetValue(key, out var last))
                {
                    if (LastLogged.TryAdd(key, now)) return true;
                }
                else if (now - last < interval)
                {
                    return false;
                }
                else if (LastLogged.TryUpdate(key, now, last))
                {
                    return true;
                }
            }
        }
    }
}
