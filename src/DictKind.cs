namespace ValroNor;

/// <summary>
/// Korean is the zero value, so default(DictKind) means Korean.
/// </summary>
internal enum DictKind { Korean, English, Mini }
