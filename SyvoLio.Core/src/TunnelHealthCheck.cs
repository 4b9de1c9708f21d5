/*
 * Records the TCP and route outcomes of a tunnel health probe with their details; overall success
 * requires both to succeed.
 */
namespace SyvoLio.Core;
using System; using System.Net; using System.Net.NetworkInformation; using System.Net.Sockets; using System.Threading; using System.Threading.Tasks;
public sealed record TunnelHealthCheck(bool TcpSuccess, bool RouteSuccess, string TcpDetail, string RouteDetail, string RouteAdapter) { public bool Success => TcpSuccess && RouteSuccess; }
