using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Airlock.Control;

/// <summary>
/// Resilient live-preview frame reads.
///
/// The node writes each preview JPEG to a temp file and renames it over the
/// final path, so the file is never partially written. But a stat-then-read can
/// still race that rename (<see cref="IOException"/>: the file is gone between
/// the check and the open) or land mid-replace (a torn buffer that fails as a
/// corrupt JPEG).
///
/// <see cref="Read"/> retries briefly and keeps the last good frame on transient
/// failure, so one locked/raced file does not blank the preview.
/// </summary>
public static class LivePreview
{
    /// <summary>
    /// Three attempts with two 15 ms sleeps between them, so a miss that falls back to the cache
    /// blocks the caller for at least 30 ms.
    /// </summary>
    private const int Attempts = 3;
    private const int RetryDelayMs = 15;
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);

    private static readonly ConcurrentDictionary<string, Cached> Last = new();

    /// Returns the frame at <paramref name="path"/>, retrying transient IO
    /// failures and falling back to the last good frame if the file is briefly
    /// unreadable. Null when no recent frame exists (a genuine idle miss).
    public static byte[]? Read(string path)
    {
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            try
            {
                // FileShare.Delete and ReadWrite let the writer keep renaming over this path while
                // the handle is open, so the read never holds the writer up.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The buffer is sized from the length at open time, and a single Read may return
                // fewer bytes, which the length check below treats as a miss.
                var buf = new byte[fs.Length];
                var read = fs.Read(buf, 0, buf.Length);
                // A short/torn read (or one whose JPEG markers don't frame the
                // buffer) is treated as a transient miss and retried — but never
                // cached.
                if (read == buf.Length && IsCompleteJpeg(buf))
                {
                    // Only frames that pass the completeness check reach the cache, so a fallback
                    // never serves a torn frame.
                    Last[path] = new Cached(buf, DateTime.UtcNow);
                    return buf;
                }
            }
            catch (IOException)
            {
                // Raced the node's temp→final rename — retry.
            }
            catch (UnauthorizedAccessException)
            {
                // Transient lock on some filesystems — retry.
            }

            // There is no sleep after the final attempt, because the cache fallback follows
            // straight away.
            if (attempt < Attempts - 1)
            {
                Thread.Sleep(RetryDelayMs);
            }
        }

        // Transient failure: serve the last good frame rather than "no signal",
        // so the preview holds steady through a momentary race.
        return Last.TryGetValue(path, out var cached) && DateTime.UtcNow - cached.AtUtc < StaleAfter
            ? cached.Bytes
            : null;
    }

    /// <summary>
    /// The file must start with the SOI marker and end with the EOI marker. A file of four bytes or
    /// fewer is rejected.
    /// </summary>
    private static bool IsCompleteJpeg(byte[] b) =>
        b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8 && b[^2] == 0xFF && b[^1] == 0xD9;

    /// Forget the cached frame for a channel (publisher gone), so a stale JPEG
    /// isn't served after the file is deleted.
    public static void Forget(string path) => Last.TryRemove(path, out _);

    private sealed record Cached(byte[] Bytes, DateTime AtUtc);
}
