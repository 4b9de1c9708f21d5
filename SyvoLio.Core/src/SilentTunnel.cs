/*
 * Flags a tunnel whose client keeps uploading while the node reports no upload. Any node upload
 * clears the alert and moves the baseline, and a falling client counter is treated as a reset that
 * rebases.
 */
namespace SyvoLio.Core;
using System;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class SilentTunnel
{
    ulong? _baseline, _lastClient;
    long? _firstZeroReport;
    public SilentTunnel(ulong? baseline) { _baseline = baseline; _lastClient = baseline; }
    public bool Alert { get; private set; }
    public void Observe(ulong clientUpload, ulong nodeUpload, long? reportedAt, long observedAt, int intervalSeconds = 5)
    {
        bool rebased = clientUpload < _lastClient;
        _lastClient = clientUpload;
        if (nodeUpload > 0) { _firstZeroReport = null; Alert = false; _baseline = clientUpload; return; }
        if (_baseline is null) { _baseline = clientUpload; return; }
        if (rebased) { _baseline = clientUpload; _firstZeroReport = null; Alert = false; }
        // Only after more than 4096 bytes past the baseline do fresh reports count: not in the
        // future and at most interval+5 seconds old. With interval 5, zero reports at 100 and 110
        // raise Alert.
        if (clientUpload - _baseline <= 4096) return;
        int interval = Math.Clamp(intervalSeconds,1,30);
        if (reportedAt is not { } report || report > observedAt || observedAt-report > interval+5) return;
        if (_firstZeroReport is null || report<_firstZeroReport) _firstZeroReport = report;
        Alert = report-_firstZeroReport >= 2*interval;
    }
}
