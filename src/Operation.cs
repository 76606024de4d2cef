using System.IO.Compression;
using System.Text.Json;
using System.Windows;

namespace ValroNor;

/// <summary>Progress + cancel + interactive asks handed to a background
/// operation. <see cref="AskPassword"/>/<see cref="AskPages"/> run on a
/// worker thread and MARSHAL to the UI thread, blocking until answered.</summary>
internal sealed class Job
{
    /// <summary>
    /// All members are init-only, so a Job is fixed once handed over. A Token left unset is the
    /// default and never signals cancellation.
    /// </summary>
    public CancellationToken Token { get; init; }
    /// <summary>0..1, null while indeterminate.</summary>
    public Action<double>? Progress { get; init; }
    /// <summary>password prompt; retry=true after a failed attempt. null cancels.</summary>
    public Func<string, bool, string?>? AskPassword { get; init; }
    /// <summary>page totals known -> which pages; null cancels.</summary>
    public Func<string, int, PageChoice>? AskPages { get; init; }
}

/// <summary>The user dismissed a prompt (e.g. closed the password box). Surfaces
/// as a cancellation, not an error toast.</summary>
internal sealed class UserCancelledException : Exception { }
