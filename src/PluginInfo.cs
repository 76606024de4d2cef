namespace ValroNor;

/// <summary>받을 수 있는 기능 하나의 설명 — 이름·판·제목·크기·해시·필요한 앱 판·받는 주소.</summary>
internal sealed record PluginInfo(string Name, string Version, string Title, long Size, string Sha256, string MinApp, string Url);
