/*
 * Models a grid of snap positions on a work area, three columns by two rows. Parse reads a stored
 * anchor name, Move steps an anchor in an arrow direction, and Place turns an anchor into window
 * coordinates. Column, Row and FromCell convert between anchors and grid cells, so all three share
 * one layout.
 */
namespace InterviewPractice.Core.Services;

public enum SnapAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

public enum SnapDirection
{
    Left,
    Right,
    Up,
    Down
}

public readonly record struct SnapPlacement(double X, double Y);

public static class WindowSnap
{
    public static SnapAnchor Parse(string? value)
    {
        // Matching ignores case, and null or unknown names fall back to TopRight.
        return Enum.TryParse(value, true, out SnapAnchor anchor) ? anchor : SnapAnchor.TopRight;
    }

    public static SnapAnchor Move(SnapAnchor current, SnapDirection direction)
    {
        var column = Column(current);
        var row = Row(current);

        switch (direction)
        {
            // Horizontal moves stop at the edges rather than wrapping, while vertical moves jump
            // straight to row 0 or row 1.
            case SnapDirection.Left: column = Math.Max(0, column - 1); break;
            case SnapDirection.Right: column = Math.Min(2, column + 1); break;
            case SnapDirection.Up: row = 0; break;
            default: row = 1; break;
        }

        return FromCell(column, row);
    }

    public static SnapPlacement Place(
        double workX,
        double workY,
        double workWidth,
        double workHeight,
        double windowWidth,
        double windowHeight,
        SnapAnchor anchor,
        double margin)
    {
        var cellWidth = workWidth / 3;
        var cellHeight = workHeight / 2;
        // The window starts at its cell's top-left corner plus the margin: in a work area 1920
        // wide, TopCenter gives x = workX + 640 + margin.
        var x = workX + Column(anchor) * cellWidth + margin;
        var y = workY + Row(anchor) * cellHeight + margin;
        // The limits keep the window and margin inside the work area, and Max(0, ...) pins a limit
        // to the left or top edge when the window is larger than the area, so the Clamp minimum
        // never exceeds its maximum.
        var rightLimit = workX + Math.Max(0, workWidth - windowWidth - margin);
        var bottomLimit = workY + Math.Max(0, workHeight - windowHeight - margin);
        return new SnapPlacement(Math.Clamp(x, workX, rightLimit), Math.Clamp(y, workY, bottomLimit));
    }

    private static int Column(SnapAnchor anchor)
    {
        return anchor switch
        {
            SnapAnchor.TopLeft or SnapAnchor.BottomLeft => 0,
            SnapAnchor.TopCenter or SnapAnchor.BottomCenter => 1,
            _ => 2
        };
    }

    private static int Row(SnapAnchor anchor)
    {
        return anchor is SnapAnchor.BottomLeft or SnapAnchor.BottomCenter or SnapAnchor.BottomRight ? 1 : 0;
    }

    private static SnapAnchor FromCell(int column, int row)
    {
        // Any pair outside the five listed cells maps to BottomRight.
        return (column, row) switch
        {
            (0, 0) => SnapAnchor.TopLeft,
            (1, 0) => SnapAnchor.TopCenter,
            (2, 0) => SnapAnchor.TopRight,
            (0, 1) => SnapAnchor.BottomLeft,
            (1, 1) => SnapAnchor.BottomCenter,
            _ => SnapAnchor.BottomRight
        };
    }
}
