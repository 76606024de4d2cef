namespace ValroNor;

/// <summary>
/// Open is the zero value, so an unset ActionKind reads as Open.
/// </summary>
internal enum ActionKind { Open, Properties, CopyFiles, CopyPath, Rename, ExtractSmart, ExtractHere, ExtractToFolder, ExtractToDesktop, ExtractElsewhere, Compress, MakePdf, Pdf, StripLocation, FolderToJpg, Workbench, ReadCode, ExtractText, CountText, WebTranslate, Plugin }
