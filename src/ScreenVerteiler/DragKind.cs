/*
 * Names how a window drag is classified: not yet known, a move, or a resize.
 */
namespace Melnevan.ScreenVerteiler;

internal enum DragKind
{
    Unknown = 0,
    Move = 1,
    Resize = 2,
}
