/*
 * Positional records hold an environment snapshot and diagnostic findings, with findings grouped
 * into a verdict under one primary.
 */
namespace SyvoLio.Core;

public sealed record SecurityProduct(string Name, string Kind, string State);

/// <summary>
/// Record equality compares these arrays by reference, not by contents.
/// </summary>
public sealed record DiagnosticEnvironment(string Os, string PhysicalAdapter, string[] Dns, string[] Gateways,
    string[] OtherAdapters, SecurityProduct[] SecurityProducts, string WinInetProxy, string WinHttpProxy, string[] Notes);

public sealed record DiagnosticFinding(string Code, string Severity, string Title, string Explanation, string Action);

public sealed record DiagnosticVerdict(DiagnosticFinding Primary, DiagnosticFinding[] Secondary);
