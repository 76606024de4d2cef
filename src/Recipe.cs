using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValroNor;

/// <summary>
/// How one web service is driven: the page to open, how the input goes in, what to
/// wait for, what to read back, how much fits in one go, and what marks a captcha.
/// </summary>
internal sealed class Recipe
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Source { get; init; } = "";
    public string Url { get; init; } = "";

    public string? OpenUrl { get; init; }
    public string InputMode { get; init; } = "url";           //  url | fill | file
    public string InputSelector { get; init; } = "";
    public string SubmitSelector { get; init; } = "";
    public string[] ExtractSelectors { get; init; } = Array.Empty<string>();
    public string ExtractAs { get; init; } = "text";         // text | html | alt
    public string ExtractJoin { get; init; } = "";
    public int StableMs { get; init; } = 700;
    public int TimeoutMs { get; init; } = 15000;
    public int MinIntervalMs { get; init; } = 1000;
    //  Both ceilings apply: the length itself and, when set, the length once
    //  URL-encoded.
    public int ChunkMax { get; init; } = 4500;
    public int ChunkMaxEncoded { get; init; }
    public string ChunkSplit { get; init; } = "paragraph";    // paragraph | sentence
    public string[] CaptchaUrlParts { get; init; } = Array.Empty<string>();
    public string[] CaptchaSelectors { get; init; } = Array.Empty<string>();
    public Dictionary<string, (string Hangul, string Else)> Vars { get; init; } = new();
    public Dictionary<string, string> Extra { get; init; } = new();

    /// <summary>
    /// True when at least half of the letters in the text are Hangul syllables or jamo.
    /// </summary>
    public static bool MostlyHangul(string text)
    {
        int hangulCount = 0, letterCount = 0;
        foreach (char c in text)
        {
            // The two ranges are the precomposed syllables and the compatibility jamo. Both are
            // letters, so every Hangul character is counted in letterCount as well as in hangulCount.
            bool hangul = c is >= '\uAC00' and <= '\uD7A3' or >= '\u3131' and <= '\u318E';
            if (hangul) hangulCount++;
            if (hangul || char.IsLetter(c)) letterCount++;
        }
        // Ties count as Hangul. For "안녕 hi", 2 of the 4 letters are Hangul, and 2*2 >= 4 is true.
        // Text with no letters at all (empty, digits, punctuation) returns false.
        return letterCount > 0 && hangulCount * 2 >= letterCount;
    }

    public Dictionary<string, string> VarsFor(string text)
        => Vars.ToDictionary(kv => kv.Key, kv => MostlyHangul(text) ? kv.Value.Hangul : kv.Value.Else);

    public string Fill(string template, string text, IReadOnlyDictionary<string, string> vars)
    {
        // {text} is replaced first and escaped, so a brace typed in the text becomes %7B. A "{tl}"
        // inside the user's text therefore can never be picked up by the variable pass below.
        string url = template.Replace("{text}", Uri.EscapeDataString(text));
        foreach (var (k, v) in vars)
            url = url.Replace("{" + k + "}", Uri.EscapeDataString(v));
        return url;
    }

    public List<string> Split(string text)
    {
        var parts = new List<string>();
        // Text that fits whole comes back as a single part, even when it is empty.
        if (Fits(text)) { parts.Add(text); return parts; }

        //  Split after the separator and the spaces that follow it, so each piece keeps its ending.
        IEnumerable<string> segs = ChunkSplit == "sentence"
            ? Regex.Split(text, @"(?<=[.!?。…\n]\s*)(?!\s)").Where(s => s.Length > 0)
            : Regex.Split(text, @"(?<=\n)").Where(s => s.Length > 0);

        var cur = new StringBuilder();
        foreach (var seg0 in segs)
        {
            var seg = seg0;
            //  A piece that doesn't fit on its own gets cut at the last space it does.
            while (!Fits(seg))
            {
                int fit = LongestFit(seg);
                int cut = seg.LastIndexOf(' ', Math.Max(0, fit - 1));
                // When the last space sits in the first half of what fits, or there is no space
                // (-1), the cut falls at the limit instead, mid-word. For example, with fit 4500
                // and the last space at 1000, the cut is at 4500. This keeps pieces from being cut
                // much shorter than the limit allows. A space found at the cut point starts the
                // next piece.
                if (cut < fit / 2) cut = fit;
                // The text gathered so far goes out before the forced pieces, so the parts stay in
                // their original order.
                if (cur.Length > 0) { parts.Add(cur.ToString()); cur.Clear(); }
                parts.Add(seg[..cut]);
                seg = seg[cut..];
            }
            // When this runs, seg always fits on its own. So an empty cur never fails here, and no
            // empty part is added.
            if (!Fits(cur + seg))
            {
                parts.Add(cur.ToString());
                cur.Clear();
            }
            cur.Append(seg);
        }
        if (cur.Length > 0) parts.Add(cur.ToString());
        return parts;
    }

    //  Both ceilings: the length, and what the URL can carry once encoded.
    private bool Fits(string s) => s.Length <= ChunkMax
        && (ChunkMaxEncoded <= 0 || Uri.EscapeDataString(s).Length <= ChunkMaxEncoded);

    private int LongestFit(string s)
    {
        //  Binary search for the longest prefix that fits both ceilings.
        int lo = 1, hi = Math.Min(s.Length, ChunkMax);
        while (lo < hi)
        {
            // mid rounds up, so lo = mid always moves forward and the loop ends.
            int mid = (lo + hi + 1) / 2;
            if (Fits(s[..mid])) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    public static Recipe Parse(string id, JsonObject o)
    {
        var vars = new Dictionary<string, (string, string)>();
        if (o["vars"] is JsonObject vs)
            foreach (var kv in vs)
                vars[kv.Key] = (kv.Value!["hangul"]!.GetValue<string>(), kv.Value!["else"]!.GetValue<string>());
        var extra = new Dictionary<string, string>();
        if (o["extra"] is JsonObject cs)
            foreach (var kv in cs)
                extra[kv.Key] = kv.Value!.GetValue<string>();

        // A value of the wrong JSON type makes GetValue throw. ParseBook catches that and drops
        // just this recipe.
        string P(string k, string d = "") => o[k]?.GetValue<string>() ?? d;
        int I(string k, int d) => o[k]?.GetValue<int>() ?? d;

        var r = new Recipe
        {
            Id = id,
            Title = P("title"),
            Source = P("source"),
            Url = P("url"),
            OpenUrl = o["openUrl"]?.GetValue<string>(),
            InputMode = o["input"]?["mode"]?.GetValue<string>() ?? "url",
            InputSelector = o["input"]?["selector"]?.GetValue<string>() ?? "",
            SubmitSelector = o["input"]?["submit"]?.GetValue<string>() ?? "",
            ExtractSelectors = o["extract"]?["selectors"] is JsonArray e ? e.Select(x => x!.GetValue<string>()).ToArray() : Array.Empty<string>(),
            ExtractAs = o["extract"]?["as"]?.GetValue<string>() ?? "text",
            ExtractJoin = o["extract"]?["join"]?.GetValue<string>() ?? "",
            StableMs = o["wait"]?["stableMs"]?.GetValue<int>() ?? 700,
            TimeoutMs = o["wait"]?["timeoutMs"]?.GetValue<int>() ?? 15000,
            MinIntervalMs = Math.Max(1000, I("minIntervalMs", 1000)),
            ChunkMax = o["chunk"]?["max"]?.GetValue<int>() ?? 4500,
            ChunkSplit = o["chunk"]?["split"]?.GetValue<string>() ?? "paragraph",
            ChunkMaxEncoded = o["chunk"]?["maxEncoded"]?.GetValue<int>() ?? 0,
            CaptchaUrlParts = o["captcha"]?["urlContains"] is JsonArray cu ? cu.Select(x => x!.GetValue<string>()).ToArray() : Array.Empty<string>(),
            CaptchaSelectors = o["captcha"]?["selectors"] is JsonArray cs2 ? cs2.Select(x => x!.GetValue<string>()).ToArray() : Array.Empty<string>(),
            Vars = vars, Extra = extra,
        };
        //  The URLs come from the network too, so they have to clear the same host
        //  list; a recipe that doesn't is rejected here.
        if (string.IsNullOrEmpty(r.Source) || !WebEngine.IsAllowed(r.Url.Replace("{", "").Replace("}", "")) ||
            (r.OpenUrl != null && !WebEngine.IsAllowed(r.OpenUrl.Replace("{", "").Replace("}", ""))))
            throw new InvalidDataException($"recipe {id}: no source or address not allowed");
        //  Something to pull back out, unless the page takes a file and hands the result
        //  back as a download; and chunks big enough to be useful.
        if ((!(r.InputMode == "file" && r.InputSelector.Length > 0 &&
              (r.Extra.ContainsKey("download") || r.ExtractSelectors.Length > 0)) &&
             r.ExtractSelectors.Length == 0) || r.ChunkMax < 50)
            throw new InvalidDataException($"recipe {id}: incomplete");
        return r;
    }
}

/// <summary>
/// The catalogue of recipes, fetched from its own endpoint rather than shipped
/// with the app.
/// </summary>
/// <remarks>
/// Cached on disk so it still works offline. A download is checked against the
/// version and SHA-256 its index announces.
/// </remarks>
internal static class Recipes
{
    public static string BaseUrl = "https://updates.example/recipes/";

    private static Dictionary<string, Recipe>? _book;
    private static DateTime _checked;
    public static int Version { get; private set; }

    private static string CachePath => Path.Combine(AppData.Dir, "recipes.json");

    public const string Default = """
    {
      "schema": 1,
      "version": 1,
      "recipes": {
        "translate": {
          "title": "번역",
          "source": "Google 번역",
          "url": "https://translate.google.co.kr/?sl=auto&tl={tl}&text={text}&op=translate",
          "vars": { "tl": { "hangul": "en", "else": "ko" } },
          "input": { "mode": "url" },
          "chunk": { "max": 4500, "maxEncoded": 12000, "split": "paragraph" },
          "wait": { "stableMs": 800, "timeoutMs": 15000 },
          "extract": { "selectors": ["span[jsname='W297wb']"], "as": "text", "join": "" },
          "captcha": { "urlContains": ["/sorry/"], "selectors": ["#captcha-form", "iframe[src*='recaptcha']"] },
          "minIntervalMs": 1200
        },
        "spell": {
          "title": "맞춤법 검사",
          "source": "네이버 맞춤법 검사기",
          "url": "https://search.naver.com/search.naver?where=nexearch&query=%EB%A7%9E%EC%B6%A4%EB%B2%95%EA%B2%80%EC%82%AC%EA%B8%B0",
          "input": { "mode": "fill", "selector": ".check_box ._original textarea", "submit": ".check_box .btn_check" },
          "chunk": { "max": 300, "split": "sentence" },
          "wait": { "stableMs": 500, "timeoutMs": 12000 },
          "extract": { "selectors": [".check_box p._result_text"], "as": "html", "join": "" },
          "captcha": { "urlContains": ["nid.naver.com", "captcha"], "selectors": ["#captcha", "iframe[src*='captcha']"] },
          "minIntervalMs": 1000
        },
        "translateDoc": {
          "title": "문서 번역",
          "source": "Google 번역",
          "url": "https://translate.google.co.kr/?sl=auto&tl={tl}&op=docs",
          "vars": { "tl": { "hangul": "en", "else": "ko" } },
          "input": { "mode": "file", "selector": "input[type=file][accept*='.docx']", "submit": "button[jsname='vSSGHe']" },
          "wait": { "stableMs": 800, "timeoutMs": 300000 },
          "captcha": { "urlContains": ["/sorry/"], "selectors": ["#captcha-form", "iframe[src*='recaptcha']"] },
          "extra": { "download": "button[jsname='hRZeKc']" },
          "minIntervalMs": 1500
        },
        "translateImage": {
          "title": "사진 번역",
          "source": "Google 번역",
          "url": "https://translate.google.co.kr/?sl=auto&tl={tl}&op=images",
          "vars": { "tl": { "hangul": "en", "else": "ko" } },
          "input": { "mode": "file", "selector": "input[type=file][accept*='.webp']" },
          "wait": { "stableMs": 900, "timeoutMs": 60000 },
          "extract": { "selectors": ["img[src^='blob:'][alt]:not([alt=''])"], "as": "alt", "join": "\n" },
          "captcha": { "urlContains": ["/sorry/"], "selectors": ["#captcha-form", "iframe[src*='recaptcha']"] },
          "extra": {
            "download": "button[jsname='hRZeKc']",
            "detect": "(() => { const t = [...document.querySelectorAll('button,[role=tab]')].find(b => b.offsetParent && b.innerText.includes('감지됨')); return t ? t.innerText.trim() : null; })()",
            "hangulDetected": "한국어"
          },
          "minIntervalMs": 1500
        }
      }
    }
    """;

    private static Dictionary<string, Recipe> ParseBook(string json, out int version)
    {
        var root = JsonNode.Parse(json)!.AsObject();
        // A missing schema compares as null != 1, so a catalogue without one is refused outright.
        if (root["schema"]?.GetValue<int>() != 1) throw new InvalidDataException("unknown recipe schema");
        version = root["version"]?.GetValue<int>() ?? 0;
        var book = new Dictionary<string, Recipe>();
        // A recipe that fails is logged and left out, and the rest of the catalogue still loads.
        foreach (var (k, v) in root["recipes"]!.AsObject())
            try { book[k] = Recipe.Parse(k, v!.AsObject()); }
            catch (Exception e) { Log.Write($"recipe skipped: {e.Message}"); }
        return book;
    }

    /// <summary>Default recipes with the downloaded ones laid over them.</summary>
    public static async Task<Recipe> GetAsync(string id)
    {
        // The catalogue is rechecked at most every six hours.
        if (_book == null || DateTime.UtcNow - _checked > TimeSpan.FromHours(6))
        {
            // The time is stamped before the refresh, so a failing or offline endpoint is not
            // retried on every call until the six hours pass.
            _checked = DateTime.UtcNow;
            // The disk is read only when nothing is loaded yet. Later checks keep the book in
            // memory, and only replace it after a successful refresh.
            _book ??= LoadLocal();
            try { await RefreshAsync(); }
            catch (Exception e) { Log.Write($"recipes: kept v{Version} ({e.GetType().Name})"); }
        }
        if (_book.TryGetValue(id, out var r)) return r;
        if (ParseBook(Default, out _).TryGetValue(id, out r)) return r;
        throw new KeyNotFoundException("no recipe " + id);
    }

    /// <remarks>
    /// Defaults are the floor: the cached catalogue is used only if it is at least as
    /// new, and any recipe it lacks is taken from the defaults.
    /// </remarks>
    private static Dictionary<string, Recipe> LoadLocal()
    {
        var floor = ParseBook(Default, out int floorV);
        try
        {
            if (File.Exists(CachePath))
            {
                var cached = ParseBook(File.ReadAllText(CachePath), out int v);
                // A cache older than the built-in defaults is ignored, and the defaults are used
                // in its place.
                if (v >= floorV)
                {
                    Version = v;
                    // TryAdd keeps the cached recipe whenever both catalogues have the same id.
                    foreach (var (k, r) in floor) cached.TryAdd(k, r);
                    return cached;
                }
            }
        }
        catch (Exception e) { Log.Write($"recipes cache unreadable: {e.Message}"); }
        Version = floorV;
        return floor;
    }

    private static async Task RefreshAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var index = JsonNode.Parse(await http.GetStringAsync(BaseUrl + "recipes.json"))!;
        int version = index["version"]!.GetValue<int>();
        // Only a strictly newer version is downloaded. After Reset, Version is 0, so any published
        // version counts as newer until the load sets it again.
        if (version <= Version) return;
        string file = index["file"]!.GetValue<string>();
        //  The file name comes from the index and is appended straight onto the
        //  address, so `../../x` would walk out of the recipes directory, and the
        //  hash says nothing about that: it came from the same index.
        if (!Regex.IsMatch(file, @"^[A-Za-z0-9._-]+\.json$")) throw new InvalidDataException("bad file name");
        byte[] bytes = await http.GetByteArrayAsync(BaseUrl + file);
        // ToHexString gives upper case, while the index may give either case, hence the
        // case-insensitive comparison.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(index["sha256"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("sha256 mismatch");
        string json = Encoding.UTF8.GetString(bytes);
        var book = ParseBook(json, out int v);
        // The version inside the file has to match the one the index announced. A file where every
        // recipe failed would be empty, and it is refused so it cannot replace a working
        // catalogue.
        if (v != version || book.Count == 0) throw new InvalidDataException("book does not match index");
        //  Recipes the download lacks are kept from the defaults.
        foreach (var (k, r) in ParseBook(Default, out _)) book.TryAdd(k, r);
        // The cache is written only after the checks pass. Writing to a temporary file and then
        // moving it over the cache means a crash mid-write never leaves a half-written
        // recipes.json behind.
        string tmp = CachePath + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, CachePath, overwrite: true);
        // Memory is switched only after the file is in place. If the write throws, the book and
        // Version in use stay as they were.
        _book = book; Version = v;
        Log.Write($"recipes: now v{v}");
    }

    /// <summary>
    /// Clears everything, so the next GetAsync reads the cache from disk again and asks the
    /// endpoint at once.
    /// </summary>
    public static void Reset() { _book = null; _checked = default; Version = 0; }
}
