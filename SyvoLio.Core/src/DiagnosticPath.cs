/*
 * Ties one lease and location to its component chain and one finding.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SyvoLio.Core
{
    public sealed record DiagnosticPath(
        string LeaseId,
        string Location,
        DiagnosticComponent[] Chain,
        DiagnosticFinding Finding);
}
