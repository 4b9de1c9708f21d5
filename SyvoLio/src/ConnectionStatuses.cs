/*
 * Lists the three connection states: connected, disconnected and connecting.
 */
using SyvoLio.Models;

namespace SyvoLio
{
    public enum ConnectionStatuses
    {
        Connected, Disconnected, Connecting
    }
}
