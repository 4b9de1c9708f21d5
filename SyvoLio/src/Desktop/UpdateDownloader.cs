/*
 * Declares the records for reporting update download progress and for tuning the download. Option
 * properties are init-only with defaults, so callers can override them in an initializer or a
 * with-expression.
 */
namespace SyvoLio.Desktop;

internal sealed record UpdateProgress(long Downloaded, long Total, double BytesPerSecond, bool Verifying);

internal sealed record UpdateDownloadOptions
{
    /// <summary>
    /// 64 MiB; the L suffix keeps the multiplication in long.
    /// </summary>
    internal long ParallelThreshold { get; init; } = 64L * 1024 * 1024;

    internal int Segments { get; init; } = 4;

    internal int Retries { get; init; } = 6;

    internal TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(10);

    internal TimeSpan Warmup { get; init; } = TimeSpan.FromSeconds(3);

    internal TimeSpan SlowDuration { get; init; } = TimeSpan.FromSeconds(8);

    internal TimeSpan Backoff { get; init; } = TimeSpan.FromMilliseconds(250);
}
