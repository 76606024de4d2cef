using System;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ValroNor;

/// <summary>웹 작업이 실패했을 때의 예외 — 난 곳과, 알려졌으면 열 주소를 함께 담습니다.</summary>
internal sealed class WebRecipeException : Exception
{
    public string? OpenUrl { get; }          // 알려진 경우 열 주소
    /// <summary>
    /// This hides Exception.Source, so code holding a plain Exception reads the base property
    /// instead.
    /// </summary>
    public string Source { get; }
    public WebRecipeException(string message, string source, string? openUrl) : base(message) { Source = source; OpenUrl = openUrl; }
}
