using System;

namespace ValroNor;

/// <summary>
/// What one key of the remote is: a built‑in (“Feature”), one of the user's
/// links (“Url”), or a program on this computer (“Path”) — never more than one
/// at a time.
/// </summary>
internal sealed record RemoteKey(
    string? Feature = null,
    string? Url = null,
    string? Name = null,
    string? Path = null)
{
    /// <summary>
    /// Links and programs both count as the user's own; only a built-in has Feature set.
    /// </summary>
    public bool IsMine => Feature == null;

    /// <summary>
    /// Identity is by target, never by label — that is what makes “a key can't
    /// be in the remote twice” hold when a link is renamed.
    /// </summary>
    public string Identity => Feature != null ? "f:" + Feature
        : Url != null ? "u:" + Url
        : "p:" + (Path ?? "").ToLowerInvariant();
}
