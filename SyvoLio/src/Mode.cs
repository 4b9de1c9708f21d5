/*
 * Declares the connection modes and the server types, whose numbering differs.
 */
namespace SyvoLio
{
    public enum Mode
    {
        L2TP, SSTP,OPEN
    }
}

namespace SyvoLio.Models
{
    public enum ServerType
    {
        /// <summary>
        /// Each value is numbered from 1 and in a different order from Mode, so L2TP is 0 in Mode
        /// but 2 here.
        /// </summary>
        SSTP = 1,
        L2TP = 2,
        OPEN = 3
    }
}
