namespace ValroNor;


// ---- PC 청소 대상 ----
internal sealed record PcCleanItem(string Name, string Category, bool DefaultChecked, string Where, string Key);
