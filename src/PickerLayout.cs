namespace ValroNor;

/// <summary>
/// Drag is the zero value of an unset PickerLayout.
/// </summary>
internal enum PickerLayout { Drag, Hold, Shake, Auto }
