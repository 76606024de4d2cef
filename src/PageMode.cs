namespace ValroNor;

/// <summary>
/// EachPage is the zero value; the split tests show each mode's output.
/// </summary>
internal enum PageMode { EachPage, Ranges, Remove }
