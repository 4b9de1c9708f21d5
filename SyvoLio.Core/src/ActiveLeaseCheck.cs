/*
 * Groups the diagnostic checks run against one outbound tag and generation.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SyvoLio.Core
{
    public sealed record ActiveLeaseCheck(
        string OutboundTag,
        long Generation,
        DiagnosticCheck[] Checks);
}
