/*
 * Holds a job's state and leases; WorkerPid and WorkerStartedAt default to zero.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SyvoLio.Core
{
    public sealed record DiagnosticJob(
        string Id,
        string State,
        ActiveLeaseCheck[] Leases,
        int WorkerPid = 0,
        long WorkerStartedAt = 0);
}
