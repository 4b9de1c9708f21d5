/*
 * One component in a path chain, with its state, detail and evidence identifiers.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SyvoLio.Core
{
    public sealed record DiagnosticComponent(
        string Id,
        string Label,
        string State,
        string Detail,
        string[] EvidenceIds);
}
