/*
 * Keeps up to five support reports per directory, one DPAPI-encrypted file each, readable only by
 * this Windows account. Every public call takes one lock and works through Read, which also prunes
 * files that are oversized, expired, undecryptable or unparsable. Add and Retry write through
 * Store, which needs that lock to be held already. Report ids become file names, so PathFor
 * accepts only 32 hex digits and nothing can escape the directory.
 */
using SyvoLio.Core;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyvoLio.Desktop;

/// <summary>
/// New entries start as "pending" with no wait before the next attempt.
/// </summary>
internal sealed record QueuedSupportReport(string Owner, TroubleshootReport Report, string State = "pending", long NextAttemptAt = 0);

// Held reports are encrypted by DPAPI at rest and are specific to this Windows account.
internal sealed class SupportReportQueue(string directory) {
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyvoLio.support-report.v1");

    private readonly string _directory = Path.Combine(directory, "support-reports");
    private readonly object _sync = new();

    public QueuedSupportReport[] Read() {
        lock (_sync) {
            Directory.CreateDirectory(_directory);
            List<QueuedSupportReport> reports = [];
            // Files are read oldest write first, so the result is in queue order. Temporary ".tmp"
            // files never match the pattern.
            foreach (var file in Directory.EnumerateFiles(_directory, "*.dat").OrderBy(File.GetLastWriteTimeUtc)) {
                try {
                    // Size is checked before decrypting. The 80 KiB file cap sits above the 64 KiB
                    // report cap that Add enforces.
                    if (new FileInfo(file).Length > 80 * 1024) { File.Delete(file); continue; }
                    var item = JsonSerializer.Deserialize<QueuedSupportReport>(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser), Json);
                    // Reports created more than 30 days ago are deleted here, so callers never see
                    // them.
                    if (item is null || item.Report.CreatedAt < DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds()) { File.Delete(file); continue; }
                    reports.Add(item);
                }
                catch (Exception e) when (e is CryptographicException or JsonException) { File.Delete(file); }
            }
            return [.. reports];
        }
    }

    public void Add(string owner, TroubleshootReport report) {
        lock (_sync) {
            // The size check runs before any disk access. Read re-enters the same lock, which is
            // allowed because the lock is reentrant.
            if (JsonSerializer.SerializeToUtf8Bytes(report, Json).Length > DiagnosticReports.MaximumBytes) throw new IOException("Report too large to send. Copy it instead.");
            var items = Read();
            // The duplicate check comes before the count check, so re-adding a queued report by
            // the same owner succeeds even when the queue is full.
            var existing = items.FirstOrDefault(q => q.Report.Id == report.Id);
            if (existing is not null) {
                if (existing.Owner != owner) throw new IOException("This report belongs to another account.");
                return;
            }
            // The count includes only reports that survived pruning in Read.
            if (items.Length >= 5) throw new IOException("Report queue full. Copy this report; five reports are still waiting to send.");
            // A report that is already expired is dropped without an error.
            if (report.CreatedAt < DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds()) return;
            Store(new(owner, report));
        }
    }

    public void Update(QueuedSupportReport item) {
        lock (_sync) Store(item);
    }

    public void Retry(string owner, string id) {
        lock (_sync) {
            var item = Read().FirstOrDefault(q => q.Owner == owner && q.Report.Id == id);
            // Only reports in "unsupported" or "invalid" state by the same owner are reset; any
            // other state or an unknown id does nothing.
            if (item?.State is "unsupported" or "invalid") Store(item with { State = "pending", NextAttemptAt = 0 });
        }
    }

    private void Store(QueuedSupportReport item) {
        Directory.CreateDirectory(_directory);
        var path = PathFor(item.Report.Id);
        var raw = JsonSerializer.SerializeToUtf8Bytes(item, Json);
        // Writing to ".tmp" and then moving it over the target means a failed write leaves the
        // previous ".dat" file intact.
        File.WriteAllBytes(path + ".tmp", ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public void Delete(string id) {
        // An invalid id throws through PathFor, while a missing file is not an error.
        lock (_sync) File.Delete(PathFor(id));
    }

    private string PathFor(string id) {
        if (id.Length != 32 || !id.All(c => char.IsAsciiHexDigit(c))) throw new IOException("Invalid report identifier.");
        return Path.Combine(_directory, id + ".dat");
    }
}
