/*
 * Defines the JSON records exchanged over the control channel: a versioned request with an id, a
 * command, and an optional start payload or probe method, and a reply carrying state, detail and
 * optional status sections. TunStartRequest is written by hand rather than positionally so it can
 * have a second constructor that converts a TunnelConfiguration through
 * ConnectionsPolicy.FromLegacy.
 */
using System.Text.Json.Serialization;

namespace SyvoLio.Core;

public sealed record TunDnsEndpoint(string Address, int Port = 53);

public sealed record TunStartRequest
{
    /// <summary>
    /// With two public constructors, System.Text.Json needs this attribute to know which one to
    /// bind JSON to. Parameters missing from the JSON take the defaults declared here.
    /// </summary>
    [JsonConstructor]
    public TunStartRequest(
        ConnectionsPolicy Policy,
        TunDnsEndpoint? DirectDns = null,
        TunDnsEndpoint? TunnelDns = null,
        string ReferenceIp = "1.1.1.1",
        CaptureGrant[]? Grants = null,
        bool DiagnosticOnly = false)
    {
        this.Policy = Policy;
        this.DirectDns = DirectDns;
        this.TunnelDns = TunnelDns;
        this.ReferenceIp = ReferenceIp;
        this.Grants = Grants;
        this.DiagnosticOnly = DiagnosticOnly;
    }

    public TunStartRequest(
        TunnelConfiguration policy,
        TunDnsEndpoint? DirectDns = null,
        TunDnsEndpoint? TunnelDns = null)
        : this(ConnectionsPolicy.FromLegacy(policy), DirectDns, TunnelDns)
    {
    }

    public ConnectionsPolicy Policy { get; init; }

    public TunDnsEndpoint? DirectDns { get; init; }

    public TunDnsEndpoint? TunnelDns { get; init; }

    public string ReferenceIp { get; init; }

    public CaptureGrant[]? Grants { get; init; }

    /// <summary>
    /// Left out of the written JSON while false, so it appears only for diagnostic-only starts.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DiagnosticOnly { get; init; }

    /// <summary>
    /// Matches the constructor's parameter order, so tuple-style deconstruction works as it would
    /// on a positional record.
    /// </summary>
    public void Deconstruct(
        out ConnectionsPolicy Policy,
        out TunDnsEndpoint? DirectDns,
        out TunDnsEndpoint? TunnelDns,
        out string ReferenceIp,
        out CaptureGrant[]? Grants,
        out bool DiagnosticOnly)
    {
        Policy = this.Policy;
        DirectDns = this.DirectDns;
        TunnelDns = this.TunnelDns;
        ReferenceIp = this.ReferenceIp;
        Grants = this.Grants;
        DiagnosticOnly = this.DiagnosticOnly;
    }
}

public sealed record TunRequest(
    int Version,
    string Id,
    string Command,
    TunStartRequest? Start = null,
    string? ProbeMethod = null);

/// <summary>
/// One outbound's capture health: Withdrawn while its tunnel checks fail, with the Unix
/// milliseconds of the last withdrawal.
/// </summary>
public sealed record CaptureHealthStatus(string OutboundTag, bool Withdrawn, long? LastWithdrawnAt);

public sealed record CaptureCounters(
    long Tcp,
    long Udp,
    long UnselectedPackets);

/// <summary>
/// Diagnostic has its own ignore rule, so it is dropped from the written JSON when null.
/// </summary>
public sealed record TunReply(
    int Version,
    string Id,
    string State,
    string Detail,
    int? CorePid = null,
    ulong[]? BlockFilterIds = null,
    BlockDiagnosis? BlockDiagnosis = null,
    AppTraffic[]? Apps = null,
    string? UpdatePath = null,
    TargetProbe[]? Probes = null,
    CoreLogSummary? CoreLog = null,
    CaptureCounters? Capture = null,
    CaptureHealthStatus[]? CaptureHealth = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DiagnosticJob? Diagnostic = null);
