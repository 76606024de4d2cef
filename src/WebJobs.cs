/*
 * Runs three web-backed jobs through recipes that Recipes fetches by name and WebEngine.Shared
 * executes: text translation, file translation and Korean spell checking. The text jobs split
 * their input with the recipe, send each non-blank piece, and stitch the replies back together
 * with the original line breaks or surrounding whitespace, reporting progress after each piece.
 * File translation either extracts text and hands it to TranslateAsync, or uploads the file and
 * moves the downloaded result next to the original. Spell checking parses the site's marked-up
 * reply with ReadMarked, then Diff aligns original and corrected words into SpellFix entries that
 * ApplyAll can write back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValroNor;

/// <summary>웹 자동화로 푸는 '기능 변환'들 — 번역, 파일 번역, 맞춤법 검사.</summary>
static class WebJobs
{
    /// <summary>
    /// Each file's length is checked against these limits before any upload or text extraction, and
    /// the extension decides whether the image limit or the document limit applies.
    /// </summary>
    public const long MaxDocBytes = 10 * 1024 * 1024;      // 사이트의 한도(문서)
    public const long MaxImageBytes = 20 * 1024 * 1024;    // 사이트의 한도(사진)
    public const long MaxTextDocBytes = 100 * 1024 * 1024;
    public const int MaxPdfPages = 300;
    public const int MaxTextDocChars = 100_000;

    /// <summary>
    /// The three sets ignore case, so ".TXT" matches ".txt"; a file in this set never takes the
    /// upload path.
    /// </summary>
    public static readonly HashSet<string> TextDocExts = new(StringComparer.OrdinalIgnoreCase)
        { ".hwp", ".hwpx", ".txt", ".md", ".srt" };   // 글만 뽑아 번역합니다

    public static readonly HashSet<string> DocExts = new(StringComparer.OrdinalIgnoreCase)
        { ".docx", ".pdf", ".pptx", ".xlsx" };
    public static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".webp" };

    /// <summary>
    /// Direction comes from the recipe's vars for the whole text, and a "tl" of "en" only changes
    /// the title. Each piece's trailing CR/LF is held back and added after its translation, so
    /// "Hello\r\n" becomes the translation of "Hello" followed by "\r\n". Blank pieces keep only
    /// their line breaks and send no request.
    /// </summary>
    public static async Task<WebResult> TranslateAsync(string text,
        Action<double>? progress, CancellationToken ct = default)
    {
        var r = await Recipes.GetAsync("translate");
        var vars = r.VarsFor(text);
        bool toEn = vars.GetValueOrDefault("tl") == "en";
        var pieces = r.Split(text);

        var outText = new StringBuilder();
        for (int i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            var core = piece.TrimEnd('\r', '\n'); // 끝의 줄바꿈은 보내지 않고 여기서 다시 붙입니다
            var tr = string.IsNullOrWhiteSpace(core) ? ""
                : await WebEngine.Shared.RunPieceAsync(r, core, vars, ct);
            outText.Append(tr).Append(piece[core.Length..]);
            progress?.Invoke((i + 1) / (double)pieces.Count);
        }

        // The page link is filled from the first piece of the original text, not from the whole
        // input.
        string url = r.Fill(r.OpenUrl ?? r.Url, pieces[0].Trim(), vars);
        return new(Title: toEn ? "번역 (한국어 → 영어)" : "번역 (→ 한국어)",
                   Source: r.Source, OpenUrl: url, Text: outText.ToString().TrimEnd());
    }

    // ── 파일 번역 ──

    public static bool CanTranslate(string path) =>
        File.Exists(path) && (DocExts.Contains(Path.GetExtension(path))
                           || ImageExts.Contains(Path.GetExtension(path))
                           || TextDocExts.Contains(Path.GetExtension(path)));

    /// <summary>
    /// 파일을 번역합니다. 글 문서(.hwp, .txt 등)는 글을 읽어 번역하고, 문서·사진은 사이트에 올려
    /// 번역된 파일을 원본 옆에 "(번역)"을 붙인 이름으로 저장합니다.
    /// </summary>
    public static async Task<WebResult> TranslateFileAsync(string path, CancellationToken ct = default)
    {
        string ext = Path.GetExtension(path);
        long size = new FileInfo(path).Length;
        string name = Path.GetFileName(path);

        if (TextDocExts.Contains(ext))
        {
            if (size > MaxTextDocBytes) throw new UserMessageException("파일이 너무 큽니다 (100MB까지).");
            // One character past the limit is requested so that a longer body can be told apart
            // from one of exactly 100,000 characters.
            var body = await Task.Run(() => DocText.Read(path, MaxTextDocChars + 1), ct);
            if (string.IsNullOrWhiteSpace(body)) throw new UserMessageException($"「{name}」에서 글을 찾지 못했습니다.");
            bool cut = body.Length > MaxTextDocChars;
            string suffix = cut ? " (앞쪽 10만 자까지)" : "";
            var t = await TranslateAsync(cut ? body[..MaxTextDocChars] : body, null, ct);
            return t with { Note = "「" + name + "」의 글을 번역했습니다." + suffix };
        }

        bool image = ImageExts.Contains(ext);
        if (!image && !DocExts.Contains(ext))
            throw new UserMessageException("번역할 수 없는 파일입니다.");
        if (size > (image ? MaxImageBytes : MaxDocBytes))
            throw new UserMessageException(image ? "사진이 너무 큽니다 (20MB까지)."
                                                 : "구글 번역은 10MB까지의 문서만 받습니다.");
        // PDFs alone are opened locally, so that password-protected files and those over
        // MaxPdfPages are turned away before any upload.
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            int pages;
            try { using var d = Pdfium.Doc.Open(path); pages = d.PageCount; }
            catch (Pdfium.OpenException e) when (e.NeedsPassword)
            { throw new UserMessageException("비밀번호가 걸린 PDF입니다. 먼저 비밀번호를 풀어 주세요."); }
            if (pages > MaxPdfPages)
                throw new UserMessageException($"구글 번역은 {MaxPdfPages}쪽까지의 PDF만 받습니다 (이 파일은 {pages}쪽).");
        }

        var r = await Recipes.GetAsync(image ? "translateImage" : "translateDoc");
        // 번역 방향을 정하려고 문서의 앞부분 글을 읽습니다.
        string sample = "";
        if (!image)
        {
            try { sample = await Task.Run(() => DocText.Read(path, 4000), ct); }
            catch (Exception e) { Log.Write("doc text for direction: " + e.GetType().Name); }
        }
        // When reading fails, which is only logged, or yields only whitespace, VarsFor gets "a"
        // instead of an empty sample.
        var vars = r.VarsFor(string.IsNullOrWhiteSpace(sample) ? "a" : sample);

        Directory.CreateDirectory(Path.Combine(AppData.Dir, "downloads"));
        // The download goes to a GUID-named file under the app's data folder, and the finally
        // block deletes it if it was never moved into place.
        string? temp = Path.Combine(AppData.Dir, "downloads", Guid.NewGuid().ToString("N") + ext);
        try
        {
            var (result, made, detected) = await WebEngine.Shared.RunFileAsync(r, path, temp, vars, ct);
            // 사이트가 사진에서 한글을 찾았는데 방향이 달랐다면, 한국어 글에 맞는 방향으로 다시 보냅니다.
            if (image && detected != null
                && r.Extra.TryGetValue("hangulDetected", out var h) && detected.StartsWith(h)
                && vars.GetValueOrDefault("tl") != r.Vars["tl"].Hangul)
            {
                // The first run's file is deleted because the retry writes to the same temp path.
                if (made) File.Delete(temp);
                vars = r.VarsFor("가"); // 판단은 글 하나로도 내립니다
                (result, made, _) = await WebEngine.Shared.RunFileAsync(r, path, temp, vars, ct);
            }

            string? saved = null;
            if (made)
            {
                // Image results are named by their leading bytes rather than the upload's
                // extension, and fall back to .png; documents keep their own extension.
                string savedExt = image ? (SniffImageExt(temp) ?? ".png") : ext;
                saved = Converter.UniquePath(Path.Combine(Path.GetDirectoryName(path)!,
                                            Path.GetFileNameWithoutExtension(path) + " (번역)" + savedExt));
                File.Move(temp, saved);
            }

            // Title and link use the vars that were actually sent, which after a retry are the
            // Hangul-based ones.
            string direction = vars.GetValueOrDefault("tl") == "en" ? "(한국어 → 영어)" : "(→ 한국어)";
            string url = r.Fill(r.OpenUrl ?? r.Url, "", vars);
            string note = saved != null ? "「" + Path.GetFileName(saved) + "」(으)로 저장했습니다. 원본은 그대로입니다."
                                        : "번역한 파일은 받지 못했습니다.";
            return new(Title: (image ? "사진 번역 " : "문서 번역 ") + direction,
                       Source: r.Source, OpenUrl: url, Text: result?.Trim() ?? "",
                       Note: note, SavedPath: saved);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    /// <summary>파일 앞머리로 종류를 압니다 — 확장자 대신 내용으로.</summary>
    static string? SniffImageExt(string path)
    {
        var head = new byte[12];
        // A file shorter than 12 bytes fills only the start of the buffer, and the zeros left
        // behind fail every check below, so the method returns null.
        using (var fs = File.OpenRead(path)) fs.ReadExactly(head, 0, Math.Min(12, (int)fs.Length));
        // These checks match the PNG signature, the JPEG start-of-image marker, and a RIFF
        // container whose format tag at offset 8 begins with "WE", as WebP does.
        if (head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47) return ".png";
        if (head[0] == 0xFF && head[1] == 0xD8) return ".jpg";
        if (head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F'
            && head[8] == 'W' && head[9] == 'E') return ".webp";
        return null;
    }

    // ── 맞춤법 검사 ──

    public static async Task<WebResult> SpellAsync(string text,
                                                   Action<double>? progress, CancellationToken ct = default)
    {
        // Pieces are trimmed on both ends and sent with empty vars. Marked spans from every piece
        // are collected into kinds, and Diff runs once over the whole original and corrected text.
        var r = await Recipes.GetAsync("spell");
        var pieces = r.Split(text);
        var corrected = new StringBuilder();
        var kinds = new List<(string Bad, string Kind)>();

        for (int i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            var core = piece.Trim();
            if (core.Length == 0) { corrected.Append(piece); continue; }

            var raw = await WebEngine.Shared.RunPieceAsync(r, core, new Dictionary<string, string>(), ct);
            var (fixedCore, found) = ReadMarked(raw);

            // 앞뒤 공백은 원문의 것을 씁니다.
            int lead = piece.Length - piece.TrimStart().Length;
            // Example: for the piece "  abc \n", lead is 2, so the output is "  ", then the
            // corrected core, then " \n", whatever the site did to the whitespace.
            corrected.Append(piece[..lead]).Append(fixedCore).Append(piece[(lead + core.Length)..]);
            kinds.AddRange(found);
            progress?.Invoke((i + 1) / (double)pieces.Count);
        }

        var fixes = Diff(text, corrected.ToString(), kinds);
        return new WebResult("맞춤법 검사", r.Source, r.OpenUrl ?? r.Url,
            corrected.ToString(), text, fixes,
            fixes.Count == 0 ? "고칠 곳을 찾지 못했습니다." : $"고칠 곳 {fixes.Count}군데");
    }

    /// <summary>
    /// 교정판 글을 읽습니다 — 잘못된 데는 &lt;em class="red_text"&gt;…&lt;/em&gt;로, 띄어쓰기는 green_text,
    /// 표준어 의심은 violet_text, 통계적으로 의심되는 곳은 blue_text로 표시됩니다.
    /// 표시된 칸의 글이 고쳐 쓴 형태이고, 그 종류가 이유입니다.
    /// </summary>
    public static (string text, List<(string Bad, string Kind)> found) ReadMarked(string html)
    {
        var found = new List<(string, string)>();
        // Singleline lets a mark span line breaks, and the lazy match ends each span at its first
        // closing em tag; any class outside the four colours gets the generic kind.
        foreach (Match x in Regex.Matches(html, """<em class="(\w+)_text">(.*?)</em>""", RegexOptions.Singleline))
        {
            string kind = x.Groups[1].Value switch
            {
                "red" => "맞춤법",
                "green" => "띄어쓰기",
                "violet" => "표준어 의심",
                "blue" => "통계적 교정",
                _ => "교정",
            };
            // Inner tags are stripped before entities are decoded, so an encoded "&lt;" in the
            // text survives as a character and is not removed as a tag.
            found.Add((System.Net.WebUtility.HtmlDecode(Regex.Replace(x.Groups[2].Value, "<.*?>", "")), kind));
        }

        // br tags become newlines before every other tag is removed, which gives the corrected
        // plain text.
        var plain = Regex.Replace(Regex.Replace(html, @"<br\s*/?>", "\n"), "<.*?>", "");
        return (System.Net.WebUtility.HtmlDecode(plain), found);
    }

    /// <summary>원문과 교정문을 단어 단위로 비교해 고침 목록을 만듭니다.</summary>
    public static List<SpellFix> Diff(string original, string corrected,
                                      IReadOnlyList<(string Bad, string Kind)> kinds)
    {
        var a = Tokens(original);
        var b = Tokens(corrected);
        int n = a.Count, m = b.Count;

        // 단어 단위 최장 공통 부분수열(LCS) — 가운데가 고쳐진 걸 한 덩어리로 잡히게 합니다.
        var lcs = new int[n + 1, m + 1];
        // Cell [i, j] holds the length of the longest common subsequence of words between a[i..]
        // and b[j..]. Filling from the end means row n and column m stay 0 as the base case.
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                lcs[i, j] = a[i].Text == b[j].Text
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        // The walk skips matching words. At a mismatch, the inner loop advances until both sides
        // match again, and the words passed over form one changed stretch.
        var fixes = new List<SpellFix>();
        int x = 0, y = 0;
        while (x < n || y < m)
        {
            if (x < n && y < m && a[x].Text == b[y].Text) { x++; y++; continue; }

            // 두 글이 다시 같아질 때까지 LCS를 따라 갑니다.
            int sx = x, sy = y;
            while ((x < n || y < m) && !(x < n && y < m && a[x].Text == b[y].Text))
            {
                // An original word is dropped when that keeps at least as long a common
                // subsequence as dropping a corrected word would; once the corrected words run
                // out, only x can move.
                if (y >= m || (x < n && lcs[x + 1, y] >= lcs[x, y + 1])) x++;
                else y++;
            }
            // 원문에서 빠진 것 없이 끼워 넣기만 했다면 앞 단어까지 덩어리에 넣습니다.
            if (sx == x && sx > 0) { sx--; sy = Math.Max(0, sy - 1); }

            if (sx == x) continue; // 글머리에 끼워 넣기만 한 곳
            // Example: in original "a b" against corrected "a x b", the stretch at first holds no
            // original word. It is widened to "a" against "a x" and becomes one fix that replaces
            // "a" with "a x".
            foreach (var p in SplitStretch(a, sx, x, b, sy, y))
            {
                if (p.a0 == p.a1) continue;
                int start = a[p.a0].Pos;
                // The range runs from the first word's start to the last word's end, so it
                // includes the spaces between the words.
                int len = a[p.a1 - 1].Pos + a[p.a1 - 1].Text.Length - start;
                string sugg = p.b0 < p.b1 ? corrected[b[p.b0].Pos..(b[p.b1 - 1].Pos + b[p.b1 - 1].Text.Length)] : "";
                string orig = original[start..(start + len)];
                if (orig == sugg) continue;
                // A change that vanishes once spaces are ignored counts as spacing. Otherwise the
                // kind comes from the first marked span that contains the suggestion or is
                // contained in it, and a deletion, or a change with no such span, defaults to
                // spelling.
                string kind = orig.Replace(" ", "") == sugg.Replace(" ", "") ? "띄어쓰기"
                    : kinds.FirstOrDefault(k => sugg.Length > 0 && (sugg.Contains(k.Bad) || k.Bad.Contains(sugg))).Kind ?? "맞춤법";
                fixes.Add(new SpellFix(start, len, orig, sugg, kind));
            }
        }
        return fixes;
    }

    /// <summary>글을 공백으로 나눈 단어와 그 자리의 목록입니다.</summary>
    static List<(string Text, int Pos)> Tokens(string s) =>
        Regex.Matches(s, @"\S+").Select(m => (m.Value, m.Index)).ToList();

    /// <summary>
    /// 바뀐 덩어리를 다시 나눕니다 — 앞에서부터 양쪽 글자 수가 맞아떨어지는 곳에서 끊고, 남은
    /// 부분의 단어 수가 양쪽 같으면 한 단어씩 짝짓습니다.
    /// </summary>
    static IEnumerable<(int a0, int a1, int b0, int b1)> SplitStretch(
        List<(string Text, int Pos)> a, int x0, int x1, List<(string Text, int Pos)> b, int y0, int y1)
    {
        // Words are joined without spaces, and the shorter side is always the one extended. When
        // both sides reach the same length with identical text, they form a part that differs only
        // in spacing: "할수" against "할","수" yields (0,1,0,2), and then an empty remainder that Diff
        // skips.
        int ax = x0, bx = y0, i = x0, j = y0;
        string pa = "", pb = "";
        while (i < x1 && j < y1)
        {
            if (pa.Length <= pb.Length) pa += a[i++].Text; else pb += b[j++].Text;
            if (pa.Length == pb.Length && pa.Length > 0)
            {
                if (pa == pb) { yield return (ax, i, bx, j); ax = i; bx = j; }
                pa = pb = "";
            }
        }
        // The remainder is paired word by word when both sides hold the same count above one;
        // otherwise it comes back as a single part, which may be empty.
        if (x1 - ax == y1 - bx && x1 - ax > 1)
            for (ax--, bx--; ax < x1 - 1; ax++, bx++)
                yield return (ax + 1, ax + 2, bx + 1, bx + 2);
        else
            yield return (ax, x1, bx, y1);
    }

    /// <summary>고침 목록을 적용합니다 — 뒤에서부터 갈아 넣어 앞의 자리가 틀어지지 않게 합니다.</summary>
    public static string ApplyAll(string original, IReadOnlyList<SpellFix> fixes)
    {
        var sb = new StringBuilder(original);
        // Edits run from the highest Start down, because each one shifts only the characters after
        // it, so the offsets of fixes earlier in the text stay valid.
        foreach (var f in fixes.OrderByDescending(f => f.Start))
            sb.Remove(f.Start, f.Length).Insert(f.Start, f.Suggestion);
        return sb.ToString();
    }
}
