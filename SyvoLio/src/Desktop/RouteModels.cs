/*
 * Immutable records carry route-test data: RouteCity holds one target's measurements and derives a
 * score and a status, RouteResult gathers the finished cities, and RouteProgress reports counts
 * per round along with per-target updates.
 */
using System;
using System.Collections.Generic;

namespace SyvoLio.Desktop;

internal sealed record RouteCity(
    string City,
    string CountryCode,
    string Country,
    string Provider,
    double? Latency,
    double? Jitter,
    double Loss,
    int Attempts,
    bool SyvoLioServer,
    string Region,
    string Method = "TCP")
{
    /// <summary>
    /// Score is latency plus jitter, so 40 plus 5 gives 45; it is null if either value is missing.
    /// </summary>
    public double? Score => Latency is { } latency && Jitter is { } jitter
        ? latency + jitter
        : null;

    /// <summary>
    /// A missing latency yields "No answer" whatever the loss. Loss above 20 is "Unstable", while
    /// exactly 20 is still "Stable".
    /// </summary>
    public string Status => Latency is null
        ? "No answer"
        : Loss > 20
            ? "Unstable"
            : "Stable";
}

internal sealed record RouteResult(
    IReadOnlyList<string> Regions,
    DateTimeOffset Date,
    IReadOnlyList<RouteCity> Cities,
    string Accuracy = "high",
    string Protocol = "auto");

internal sealed record RouteTargetProgress(
    int Index,
    string State,
    RouteCity City);

internal sealed record RouteProgress(
    int Completed,
    int Total,
    int Round,
    int Rounds,
    string Current,
    IReadOnlyList<RouteCity> Targets,
    IReadOnlyList<RouteTargetProgress> Updates,
    string Accuracy = "high",
    string Protocol = "auto");
