/*
 * Stateless checks on rectangles and flags: sort a drag into move or resize, test whether a
 * captured counter still matches, and test whether one rectangle covers another.
 */
namespace Melnevan.ScreenVerteiler;
using System.Drawing;

internal static class DragDecision
{
    internal static DragKind Classify(Rectangle before, Rectangle now, int hit, bool wasMax, bool dpiChanged, DragKind prior = DragKind.Unknown)
    {
        if (hit >= 10 && hit <= 17) return DragKind.Resize;

        // When the size is unchanged within 2 pixels, the drag is a move if hit is 2 or the
        // position shifted at least 8 in total, e.g. 5 right and 3 down.
        if (Math.Abs(before.Width - now.Width) <= 2 && Math.Abs(before.Height - now.Height) <= 2)
            return hit == 2 || Math.Abs(before.X - now.X) + Math.Abs(before.Y - now.Y) >= 8 ? DragKind.Move : DragKind.Unknown;

        if ((wasMax || dpiChanged) && hit == 2) return DragKind.Move;
        // Once the window was maximized or the DPI changed, size changes are not read as a resize;
        // only an earlier move is kept.
        if (wasMax || dpiChanged) return prior == DragKind.Move ? DragKind.Move : DragKind.Unknown;

        bool width = Math.Abs(before.Width - now.Width) > 2 && (Math.Abs(before.Left - now.Left) <= 2 || Math.Abs(before.Right - now.Right) <= 2);
        bool height = Math.Abs(before.Height - now.Height) > 2 && (Math.Abs(before.Top - now.Top) <= 2 || Math.Abs(before.Bottom - now.Bottom) <= 2);
        return width || height ? DragKind.Resize : DragKind.Unknown;
    }

    internal static bool Current(long captured, long current, bool paused, bool cancelled, bool alive)
        => captured == current && !paused && !cancelled && alive;

    /// <summary>
    /// All bits of 0xC00000 must not be set, and each visible edge must reach within 2 pixels of
    /// the bounds.
    /// </summary>
    internal static bool Fullscreen(Rectangle visible, Rectangle bounds, long style)
        => (style & 0xC00000L) != 0xC00000L && visible.Left <= bounds.Left + 2 && visible.Top <= bounds.Top + 2 && visible.Right >= bounds.Right - 2 && visible.Bottom >= bounds.Bottom - 2;
}
