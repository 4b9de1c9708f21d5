/*
 * Shapes the saved troubleshoot report; Clock and Result are optional, and a null Result is left
 * out of the written JSON.
 */
namespace SyvoLio.Core;

using System.Text.Json.Serialization;

public sealed record TroubleshootReport(
  int Format,
  string Id,
  long CreatedAt,
  string Version,
  bool Connected,
  DiagnosticCheck[] Checks,
  TunnelEvidence[] Tunnels,
  DiagnosticEnvironment Environment,
  BlockDiagnosis Block,
  CoreLogSummary CoreLog,
  DiagnosticVerdict Verdict,
  ClockEvidence Clock = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DiagnosticResult Result = null
);
