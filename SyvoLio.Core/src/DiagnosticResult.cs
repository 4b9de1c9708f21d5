/*
 * Captures a completed diagnosis with its confidence, overall component chain, evidence and
 * optional per-path results.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyvoLio.Core
{
    /// <summary>
    /// Paths defaults to null, which JsonIgnore leaves out when serializing, but an empty array is
    /// still written.
    /// </summary>
    public sealed record DiagnosticResult(
        string Engine,
        long CompletedAt,
        string Scope,
        string Confidence,
        DiagnosticComponent[] Chain,
        DiagnosticComponent NormalApps,
        string[] EvidenceIds,
        bool TurnedOff,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        DiagnosticPath[] Paths = null);
}
