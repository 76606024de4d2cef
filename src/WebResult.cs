using System.Collections.Generic;

namespace ValroNor;

/// <summary>고친 곳 하나 — 원문에서의 자리와 길이, 원래 글, 고쳐 쓴 글, 종류.</summary>
sealed record SpellFix(int Start, int Length, string Original, string Suggestion, string Kind);

/// <summary>
/// 웹에서 가져온/변환한 결과 — 제목, 출처, 열어 볼 주소, 본문과 덧붙는 정보.
/// </summary>
sealed record WebResult(
    string Title, string Source, string OpenUrl,
    string Text,                                 // 본문 글
    string? Original = null,                     // 변환 전 원문(고침기는 고침 전)
    IReadOnlyList<SpellFix>? Fixes = null,       // 고친 곳
    string? Note = null,
    string? SavedPath = null,                    // 파일 번역 등에서 저장된 경로
    string? Link = null);
