/*
 * Turns JSON messages from the web interface into window commands, and maps client points to
 * hit-test codes for the custom frame. Read accepts only an object with exactly one string
 * "command" member. Geometry scales caption button sizes from 96 DPI. CaptionButton tests the
 * buttons only where HitTest reports client area.
 */
namespace SyvoLio.Desktop;

using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class WindowFrameCommands
{
    /// <summary>
    /// Extra members, a non-string or missing command, and unknown names all throw the same
    /// ArgumentException.
    /// </summary>
    internal static WindowFrameCommand Read(JsonObject data) =>
        data.Count == 1 && data["command"] is JsonValue value && value.TryGetValue<string>(out var command) ? command switch
        {
            "minimize" => WindowFrameCommand.Minimize,
            "maximize" => WindowFrameCommand.Maximize,
            "close" => WindowFrameCommand.Close,
            "focus:minimize" => WindowFrameCommand.FocusMinimize,
            "focus:maximize" => WindowFrameCommand.FocusMaximize,
            "focus:close" => WindowFrameCommand.FocusClose,
            "focus:none" => WindowFrameCommand.FocusNone,
            "backdrop:open" => WindowFrameCommand.BackdropOpen,
            "backdrop:closed" => WindowFrameCommand.BackdropClosed,
            _ => throw new ArgumentException("Invalid window command.")
        } : throw new ArgumentException("Invalid window command.");
}

internal enum WindowFrameCommand
{
    Minimize,
    Maximize,
    Close,
    FocusMinimize,
    FocusMaximize,
    FocusClose,
    FocusNone,
    BackdropOpen,
    BackdropClosed
}

internal readonly record struct WindowFrameGeometry(int Width, int Height, int Dpi, int ResizeX, int ResizeY, bool Maximized)
{
    /// <summary>
    /// At 144 DPI, Scale(46) = round(46 * 144 / 96) = 69, so the three buttons span 207 pixels.
    /// </summary>
    internal int Scale(int value) => (int)Math.Round(value * Dpi / 96.0);
    internal int ButtonWidth => Scale(46);
    internal int ButtonHeight => Scale(38);
    /// <summary>
    /// The button strip sits flush with the top-right corner, and Button(index) steps left to right
    /// across it.
    /// </summary>
    internal Rectangle Buttons => new(Width - ButtonWidth * 3, 0, ButtonWidth * 3, ButtonHeight);
    internal Rectangle Button(int index) => new(Buttons.X + index * ButtonWidth, 0, ButtonWidth, ButtonHeight);

    internal int HitTest(Point point)
    {
        const int nowhere = 0, client = 1, resizeWest = 10, resizeEast = 11, resizeNorth = 12,
            resizeNorthWest = 13, resizeNorthEast = 14, resizeSouth = 15, resizeSouthWest = 16, resizeSouthEast = 17;
        // Points outside the window get 0, not client.
        if (point.X < 0 || point.Y < 0 || point.X >= Width || point.Y >= Height) return nowhere;
        // A maximized window has no resize bands, so every point inside it is client.
        if (!Maximized)
        {
            var west = point.X < ResizeX;
            var east = point.X >= Width - ResizeX;
            var top = point.Y < ResizeY;
            var bottom = point.Y >= Height - ResizeY;
            // Top and bottom are checked before the sides, so a point in both the top band and the
            // west band is a corner.
            if (top) return west ? resizeNorthWest : east ? resizeNorthEast : resizeNorth;
            if (bottom) return west ? resizeSouthWest : east ? resizeSouthEast : resizeSouth;
            if (west) return resizeWest;
            if (east) return resizeEast;
        }
        return client;
    }

    /// <summary>
    /// Only client points reach the button test, so resize bands along the top edge take priority
    /// over the buttons. Points in no button return 0.
    /// </summary>
    internal int CaptionButton(Point point) => HitTest(point) == 1 ? (Button(0).Contains(point) ? 8 : Button(1).Contains(point) ? 9 : Button(2).Contains(point) ? 20 : 0) : 0;
}
