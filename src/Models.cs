namespace ValroNor;

/// <summary>The leaf operation behind a grid button: its label, kind and argument.</summary>
internal sealed record PickOption(string Label, ActionKind Kind, string Arg = "");

/// <summary>One entry row shown when a menu action opens an archive.</summary>
internal sealed record ArchiveEntry(string Path, long Size, bool IsDirectory);

/// <summary>One button in the popup's 3x3 grid. A button is EITHER a leaf action
/// (<see cref="Option"/> set), OPENS a folder of more buttons (<see cref="Bag"/>),
/// OR a coming-soon placeholder (<see cref="Soon"/>).</summary>
internal sealed class GridCell
{
    public required string Label { get; init; }
    /// <summary>
    /// Label and Glyph are required, so every cell, placeholders included, must set both.
    /// </summary>
    public required string Glyph { get; init; }     // icon-font glyph shown as the icon (Segoe Fluent Icons)
    public PickOption? Option { get; init; }
    public GridCell[]? Bag { get; init; }           // non-null -> opens a sub 3x3 in the same popup
    /// <summary>
    /// Soon does not count toward Enabled, so a placeholder with neither Option nor Bag stays
    /// disabled.
    /// </summary>
    public bool Soon { get; init; }

    /// <summary>Some kind of action behind this button (leaf op or nested bag)?</summary>
    public bool Enabled => Option is not null || Bag is not null;
}
