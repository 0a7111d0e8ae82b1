namespace Melnevan.ScreenVerteiler;

/// <summary>
/// The zone layouts; each is a set of cells on a small grid, scaled onto a working area.
/// </summary>
internal static class Layouts
{
    internal static readonly string[] Names = ["Zwei Spalten", "Zwei Spalten · breit links", "Drei Spalten", "Vier Viertel (2 × 2)", "Groß links · zwei rechts", "Raster 3 × 2", "Raster 4 × 2"];

    private static (int Columns, int Rows, Rectangle[] Cells) Shape(int layout) => layout switch
    {
        1 => (3, 1, [new(0, 0, 2, 1), new(2, 0, 1, 1)]),
        4 => (2, 2, [new(0, 0, 1, 2), new(1, 0, 1, 1), new(1, 1, 1, 1)]),
        _ => Grid(layout switch { 0 => 2, 2 => 3, 3 => 2, 5 => 3, _ => 4 }, layout is 0 or 2 ? 1 : 2),
    };

    private static (int, int, Rectangle[]) Grid(int columns, int rows)
        => (columns, rows, Enumerable.Range(0, columns * rows).Select(i => new Rectangle(i % columns, i / columns, 1, 1)).ToArray());

    /// <summary>
    /// Grid lines fall on whole pixels so cells tile the area exactly; outer edges keep a full gap
    /// and inner edges split it, so neighbours stand exactly gap apart.
    /// </summary>
    internal static Rectangle[] Make(Rectangle area, int layout, int gap)
    {
        var (columns, rows, cells) = Shape(layout);
        int X(int i) => area.Left + (int)((long)area.Width * i / columns);
        int Y(int i) => area.Top + (int)((long)area.Height * i / rows);
        int Near(int i) => i == 0 ? gap : gap / 2;
        int Far(int i, int last) => i == last ? gap : gap - gap / 2;
        return cells.Select(c => Rectangle.FromLTRB(X(c.Left) + Near(c.Left), Y(c.Top) + Near(c.Top),
            X(c.Right) - Far(c.Right, columns), Y(c.Bottom) - Far(c.Bottom, rows))).ToArray();
    }

    /// <summary>
    /// The zone whose gapless cell holds the point, so gaps belong to a zone too; -1 outside the area.
    /// </summary>
    internal static int Target(Rectangle area, int layout, Point p)
        => area.Contains(p) ? Array.FindIndex(Make(area, layout, 0), z => z.Contains(p)) : -1;
}
