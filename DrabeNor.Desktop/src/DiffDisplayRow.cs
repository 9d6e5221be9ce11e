/*
 * Describes one row of the side-by-side diff view as an immutable record: either a hunk header
 * that carries its DiffBlock and a heading, or a line row with left and right numbers, texts and
 * flags. The readonly fields default to empty strings and false, so omitted initializers give
 * blank cells.
 */
using DrabeNor.Core;

namespace DrabeNor.Desktop;

public sealed record DiffDisplayRow
{
    private readonly DiffBlock? block;
    private readonly string heading = "";
    private readonly string leftNumber = "";
    private readonly string rightNumber = "";
    private readonly string leftText = "";
    private readonly string rightText = "";
    private readonly bool leftMissing;
    private readonly bool rightMissing;
    private readonly bool removed;
    private readonly bool added;

    public DiffBlock? Block { get => block; init => block = value; }
    /// <summary>
    /// A row counts as a hunk header exactly when a block was supplied.
    /// </summary>
    public bool IsHunk => Block is not null;
    public string Heading { get => heading; init => heading = value; }
    public string LeftNumber { get => leftNumber; init => leftNumber = value; }
    public string RightNumber { get => rightNumber; init => rightNumber = value; }
    public string LeftText { get => leftText; init => leftText = value; }
    public string RightText { get => rightText; init => rightText = value; }
    public bool LeftMissing { get => leftMissing; init => leftMissing = value; }
    public bool RightMissing { get => rightMissing; init => rightMissing = value; }
    public bool Removed { get => removed; init => removed = value; }
    public bool Added { get => added; init => added = value; }
    /// <summary>
    /// The signs come from the Removed and Added flags, so a row flagged both way shows "−" on the
    /// left and "+" on the right.
    /// </summary>
    public string LeftSign => Removed ? "−" : "";
    public string RightSign => Added ? "+" : "";
}
