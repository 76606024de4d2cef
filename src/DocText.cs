/*
 * Pulls plain text out of document files, choosing a reader by file extension. Plain-text files
 * are decoded by checking for a byte-order mark, then trying strict UTF-8, then falling back to
 * code page 949. Zip-based formats are read by streaming selected XML parts and keeping only the
 * character data inside text elements. For hwp, a small compound-file reader opens the container,
 * the header flags are checked, and each body section is inflated and walked record by record. PDF
 * is handed to Pdfium. Every reader stops near maxChars and trims the result with Cap, and
 * problems the user should see are raised as UserMessageException.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Linq;

namespace ValroNor;

/// <summary>
/// 문서 파일에서 글만 꺼낸다. 새 외부 부품 없이 손에 있는 기능만 쓴다: hwpx·docx·pptx·xlsx는 압축을 풀어
/// 문단 자리의 글만 꺼낸다. hwp는 .NET에 없는 복합 문서 구조부터 손으로 여는데, 암호가 걸린 것은 전혀 못 여니
/// 알릴 수 있게 FileHeader의 암호 비트를 검사한다. pdf는 PDFium(이미 묶인 부품)에게 맡긴다.
/// </summary>
internal static class DocText
{
    /// <summary>
    /// The set compares without regard to case, so ".TXT" passes CanRead; Read lowercases the
    /// extension itself before switching.
    /// </summary>
    public static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".srt", ".hwp", ".hwpx", ".docx", ".pptx", ".xlsx", ".pdf",
    };

    static DocText()
    {
        // 글만 있는 파일의 EUC-KR(CP949) 읽기에 쓴다 — 코드 페이지 인코딩은 따로 등록해야 쓸 수 있다.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static bool CanRead(string path) => Exts.Contains(Path.GetExtension(path));

    public static string Read(string path, int maxChars = int.MaxValue)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            // Plain text is capped but not passed through Tidy, so CRLF line ends and long blank
            // runs stay as they are.
            case ".txt": case ".srt": case ".md": return Cap(ReadPlain(path)!, maxChars);
            case ".hwp": return Hwp(path, maxChars);
            case ".hwpx": return FromZip(path, n => Regex.IsMatch(n, @"^Contents/section\d+\.xml$", RegexOptions.IgnoreCase), new[] { "t" }, new[] { "p" }, maxChars);
            case ".docx": return FromZip(path, n => n.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase), new[] { "t" }, new[] { "p" }, maxChars);
            case ".pptx": return FromZip(path, n => Regex.IsMatch(n, @"^ppt/slides/slide\d+\.xml$", RegexOptions.IgnoreCase), new[] { "t" }, new[] { "p" }, maxChars);
            // Only "t" elements are collected, so numeric cell values in "v" elements are skipped;
            // each shared string ("si") or inline string ("is") ends with its own line break.
            case ".xlsx": return FromZip(path, n => n.Equals("xl/sharedStrings.xml", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(n, @"^xl/worksheets/sheet\d+\.xml$", RegexOptions.IgnoreCase), new[] { "t" }, new[] { "si", "is" }, maxChars);
            case ".pdf": return Pdf(path, maxChars);
            default: throw new UserMessageException("이 파일에서는 글자를 읽을 수 없습니다.");
        }
    }

    private static string Cap(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

    /// <summary>글만 있는 파일 — UTF-8(BOM·없음)·UTF-16(BOM)·한글 Windows에 많은 EUC-KR(CP949) 순.</summary>
    public static string? ReadPlain(string path)
    {
        var b = File.ReadAllBytes(path);
        // Byte-order marks are checked in this order: UTF-8 (EF BB BF), then UTF-16 little-endian
        // (FF FE), then big-endian (FE FF); the mark itself is not decoded.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(false).GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // The throwing decoder turns any invalid UTF-8 sequence into DecoderFallbackException,
        // which moves decoding to CP949; pure ASCII decodes the same either way.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(949).GetString(b); }
    }

    // ---- 압축 꾸러미(hwpx·docx·pptx·xlsx) 공용 ---------------------------------------------------

    /// <param name="pick">글을 담은 조각(xml) 이름인가</param>
    /// <param name="textTags">글자가 담긴 자리 — 이 안의 본문만 모은다</param>
    /// <param name="paraTags">문단이 끝나는 자리 뒤에 줄바꿈을 넣는다</param>
    private static string FromZip(string path, Func<string, bool> pick, string[] textTags, string[] paraTags, int maxChars)
    {
        using var zip = ZipFile.OpenRead(path);
        // sharedStrings sorts first because cells refer to it by index; then parts are ordered by
        // their trailing number as an integer, so slide10 comes after slide2 rather than after
        // slide1.
        var parts = zip.Entries.Where(e => pick(e.FullName))
            .OrderBy(e => e.FullName.Contains("sharedStrings") ? 0 : 1) // sharedStrings → sheet1.. 순
            .ThenBy(e => int.TryParse(Regex.Match(e.FullName, @"(\d+)\.xml$").Groups[1].Value, out var n) ? n : 0)
            .ToList();
        if (parts.Count == 0) throw new UserMessageException("문서 안에서 글을 찾지 못했습니다.");
        var sb = new StringBuilder();
        foreach (var entry in parts)
        {
            using var s = entry.Open();
            // With Prohibit, a DOCTYPE makes the reader throw XmlException, and a null resolver
            // means no external resource is fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null! };
            using var x = XmlReader.Create(s, settings); // DTD·외부 엔티티 정의 거부
            bool inText = false;
            while (x.Read())
            {
                switch (x.NodeType)
                {
                    case XmlNodeType.Element:
                        // Matching on LocalName ignores the prefix, so "w:t", "a:t" and "hp:t" all
                        // count; an empty <t/> leaves inText false because no end tag will reset
                        // it.
                        if (textTags.Contains(x.LocalName)) inText = !x.IsEmptyElement;
                        // A tab stop in the paragraph settings carries its position; a typed tab has none.
                        else if (x.LocalName == "tab" && !x.HasAttributes) sb.Append('\t');
                        else if (x.LocalName is "br" or "lineBreak") sb.Append('\n');
                        break;
                    case XmlNodeType.EndElement:
                        if (textTags.Contains(x.LocalName)) inText = false;
                        else if (paraTags.Contains(x.LocalName)) sb.Append('\n');
                        break;
                    default:
                        // The "is ... or ..." pattern binds tighter than &&, so this reads as
                        // inText && (node is one of four text kinds); whitespace nodes are kept so
                        // spaces in preserved runs survive.
                        if (inText && x.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace or XmlNodeType.Whitespace) sb.Append(x.Value);
                        break;
                }
                // Checked after every node, so the buffer overshoots by at most one node before it
                // is cut; for example, with maxChars 100 and 104 characters buffered, the first
                // 100 are returned, and this early return skips Tidy.
                if (sb.Length >= maxChars) return Cap(sb.ToString(), maxChars);
            }
        }
        return Tidy(sb.ToString());
    }

    /// <summary>
    /// CRLF becomes LF, any run of three or more newlines becomes one blank line, and the ends are
    /// trimmed; "a\n\n\n\nb" becomes "a\n\nb".
    /// </summary>
    private static string Tidy(string s) => Regex.Replace(s.Replace("\r\n", "\n"), @"\n{3,}", "\n\n").Trim();

    private static string Pdf(string path, int maxChars)
    {
        try
        {
            using var doc = Pdfium.Doc.Open(path);
            var sb = new StringBuilder();
            // The limit is tested before each page, so at most one page overshoots before Cap; the
            // blank line between pages is later kept to one by Tidy.
            for (int n = doc.PageCount, i = 0; i < n && sb.Length < maxChars; i++) sb.Append(doc.PageText(i)).Append("\n\n");
            return Cap(Tidy(sb.ToString()), maxChars);
        }
        catch (Pdfium.OpenException e) when (e.NeedsPassword)
        {
            throw new UserMessageException("비밀번호가 걸린 PDF입니다. 먼저 비밀번호를 풀어 주세요.");
        }
    }

    // ---- hwp 5.0: OLE2 꾸러미 → FileHeader(압축·암호 비트) → BodyText/SectionN --------------------

    private static string Hwp(string path, int maxChars)
    {
        var cf = new CompoundFile(File.ReadAllBytes(path));
        var header = cf.Stream("FileHeader") ?? throw new UserMessageException("한글(hwp) 5.0 문서가 아닙니다.");
        // Requiring 40 bytes keeps the 4-byte read at offset 36 in range.
        if (header.Length < 40 || !Encoding.ASCII.GetString(header, 0, 17).StartsWith("HWP Document File")) throw new UserMessageException("한글(hwp) 5.0 문서가 아닙니다.");
        // Bit 0 marks deflated sections, bit 1 a password and bit 2 a distribution document; for
        // example, flag 0x5 is compressed but still rejected by the bit-2 check.
        var flag = BitConverter.ToUInt32(header, 36);
        bool compressed = (flag & 1) != 0;
        if ((flag & 2) != 0) throw new UserMessageException("암호가 걸린 한글 문서입니다. 한글에서 암호를 푼 뒤 다시 해 주세요.");
        if ((flag & 4) != 0) throw new UserMessageException("배포용 한글 문서라 글을 꺼낼 수 없습니다.");
        var sb = new StringBuilder();
        // Sections are read as Section0, Section1, and so on until the first missing name, so a
        // gap in the numbering ends the read.
        for (int i = 0; sb.Length < maxChars; i++)
        {
            var raw = cf.Stream("BodyText/Section" + i);
            if (raw == null) break;
            ReadRecords(compressed ? Inflate(raw) : raw, sb, maxChars);
        }
        return Cap(Tidy(sb.ToString()), maxChars);
    }

    private static byte[] Inflate(byte[] raw)
    {
        using var ms = new MemoryStream(raw);
        // DeflateStream expects raw deflate data with no zlib header.
        using var ds = new DeflateStream(ms, CompressionMode.Decompress);
        using var outp = new MemoryStream();
        ds.CopyTo(outp);
        return outp.ToArray();
    }

    private const int TagParaText = 67; // HWPTAG_PARA_TEXT — 문단 글(UTF-16)

    private static void ReadRecords(byte[] d, StringBuilder sb, int maxChars)
    {
        int at = 0;
        while (at + 4 <= d.Length && sb.Length < maxChars)
        {
            uint h = BitConverter.ToUInt32(d, at); at += 4;
            // The low 10 bits hold the tag and the top 12 bits the size; bits 10–19 are ignored.
            // For example, h = 0x01000043 gives tag 67 and size 16.
            int tag = (int)(h & 0x3FF), size = (int)(h >> 20);
            // A size field of 0xFFF means the real 32-bit size follows in the next four bytes.
            if (size == 0xFFF) { if (at + 4 > d.Length) break; size = BitConverter.ToInt32(d, at); at += 4; }
            // A negative size or a record running past the buffer stops this section but keeps the
            // text gathered so far.
            if (size < 0 || at + size > d.Length) break;
            if (tag == TagParaText)
            {
                ParaText(d, at, size, sb);
                sb.Append('\n');
            }
            at += size;
        }
    }

    private static void ParaText(byte[] d, int at, int size, StringBuilder sb)
    {
        int end = at + size;
        // A trailing odd byte is ignored, and a 16-byte skip past end ends the loop.
        while (at + 2 <= end)
        {
            // Any code unit of 32 or above is appended as is, so surrogate halves arrive in order
            // and pairs stay intact.
            char c = (char)BitConverter.ToUInt16(d, at);
            if (c >= 32) { sb.Append(c); at += 2; continue; } // 글자
            switch (c)
            {
                case '\n': sb.Append('\n'); at += 2; break;       // 줄나누기
                case '\r': at += 2; break;                         // 문단 끝(문단이 레코드)
                // Because the tab case comes before the 1–23 range, the tab is kept as a character
                // while still skipping its eight-unit inline block (the code plus seven more
                // units).
                case '\t': sb.Append('\t'); at += 16; break;       // 탭 — 인라인 덩어리 8글자
                case >= '\u0001' and <= '\u0017': at += 16; break; // 그 밖의 인라인·확장 제어
                default: at += 2; break;                           // 0과 24~31은 한 글자 길이의 제어
            }
        }
    }

    // ---- OLE 복합 문서 읽기(CFBF·MS-CFB) -- hwp의 꾸러미를 여는 데만 쓰는 작은 구현 ---------------

    private sealed class CompoundFile
    {
        private readonly byte[] _file;
        private readonly int _sectorSize, _miniSectorSize;
        private readonly uint _cutoff;
        private readonly byte[] _miniStream;
        /// <summary>
        /// FAT values marking the end of a chain and an unused sector; both stop chain walks.
        /// </summary>
        private const uint End = 0xFFFFFFFE, Free = 0xFFFFFFFF;
        private readonly List<uint> _fat = new(), _miniFat = new();
        /// <summary>
        /// Directory entries in file order; index 0 is the root, and Left, Right and Child are
        /// indexes into this same list.
        /// </summary>
        private readonly List<(string Name, int Type, uint Left, uint Right, uint Child, uint StartSector, long Size)> _dir = new();

        public CompoundFile(byte[] file)
        {
            _file = file;
            // Checks the 8-byte compound-file signature and the 512-byte header minimum.
            if (file.Length < 512 || BitConverter.ToUInt64(file, 0) != 0xE11AB1A1E011CFD0UL) throw new UserMessageException("한글(hwp) 5.0 문서가 아닙니다.");
            // Sector sizes are stored as powers of two: a shift of 9 gives 512, and 12 gives 4096.
            _sectorSize = 1 << BitConverter.ToUInt16(file, 30);
            _miniSectorSize = 1 << BitConverter.ToUInt16(file, 32);
            // Streams smaller than this cutoff are stored in the mini stream instead of regular
            // sectors.
            _cutoff = BitConverter.ToUInt32(file, 56);
            uint miniFatStart = BitConverter.ToUInt32(file, 60);
            uint difStart = BitConverter.ToUInt32(file, 68);
            int difRemaining = BitConverter.ToInt32(file, 72);
            var fatSectors = new List<uint>();
            // The header holds 109 FAT sector slots; values from 0xFFFFFFFA upward are markers,
            // not sector numbers.
            for (int i = 0; i < 109; i++) { uint s = BitConverter.ToUInt32(file, 76 + i * 4); if (s < 0xFFFFFFFA) fatSectors.Add(s); }
            for (uint dif = difStart; dif < 0xFFFFFFFA && difRemaining-- > 0;)
            {
                int o = Off(dif);
                // Each DIFAT sector lists sectorSize/4 − 1 FAT sectors, and its last slot links to
                // the next DIFAT sector; difRemaining bounds the walk.
                int slots = _sectorSize / 4 - 1;
                for (int i = 0; i < slots; i++) { uint s = BitConverter.ToUInt32(file, o + i * 4); if (s < 0xFFFFFFFA) fatSectors.Add(s); }
                dif = BitConverter.ToUInt32(file, o + slots * 4);
            }
            foreach (uint s in fatSectors)
                for (int i = 0; i < _sectorSize / 4; i++) _fat.Add(BitConverter.ToUInt32(file, Off(s) + i * 4));
            var dir = Chain(BitConverter.ToUInt32(file, 48), -1);
            for (int i = 0; i + 128 <= dir.Length; i += 128)
            {
                // The stored name length is in bytes and includes the terminating null;
                // "FileHeader" stores 22, so 20 bytes are decoded. Clamping keeps the read inside
                // the 64-byte name field.
                int len = Math.Clamp((int)BitConverter.ToUInt16(dir, i + 64), 2, 64);
                _dir.Add((Encoding.Unicode.GetString(dir, i, len - 2), dir[i + 66], BitConverter.ToUInt32(dir, i + 68), BitConverter.ToUInt32(dir, i + 72),
                    BitConverter.ToUInt32(dir, i + 76), BitConverter.ToUInt32(dir, i + 116), BitConverter.ToUInt32(dir, i + 120)));
            }
            if (_dir.Count == 0) throw new InvalidDataException("no directory");
            var mfRaw = miniFatStart < 0xFFFFFFFA ? Chain(miniFatStart, -1) : Array.Empty<byte>();
            for (int i = 0; i + 4 <= mfRaw.Length; i += 4) _miniFat.Add(BitConverter.ToUInt32(mfRaw, i));
            // The root entry's regular chain holds the mini stream that MiniChain indexes into.
            _miniStream = _dir[0].StartSector < 0xFFFFFFFA ? Chain(_dir[0].StartSector, _dir[0].Size) : Array.Empty<byte>();
        }

        private int Off(uint sector)
        {
            // Sector n starts at (n + 1) × sectorSize because the header takes the first sector
            // slot; a position past the file throws InvalidDataException.
            long o = (sector + 1L) * _sectorSize;
            if (o + _sectorSize > _file.Length) throw new InvalidDataException("sector past end");
            return (int)o;
        }

        /// <summary>섹터 사슬을 따라 글그릇을 모은다 — 잘린/고리 꾸러미에서도 멈춘다.</summary>
        private byte[] Chain(uint start, long size)
        {
            var ms = new MemoryStream();
            int guard = 0;
            // A next index outside the FAT is treated as Free, which ends the chain.
            for (uint s = start; s != End && s != Free; s = s < (uint)_fat.Count ? _fat[(int)s] : Free)
            {
                // More steps than FAT entries can only mean a cycle.
                if (++guard > _fat.Count + 1) throw new InvalidDataException("sector loop");
                ms.Write(_file, Off(s), _sectorSize);
                if (size >= 0 && ms.Length >= size) break;
            }
            var raw = ms.ToArray();
            // Whole sectors are read and the excess is trimmed; a 1000-byte stream in 512-byte
            // sectors reads 1024 bytes and returns 1000.
            return size >= 0 && raw.Length > size ? raw[..(int)size] : raw;
        }

        private byte[] MiniChain(uint start, long size)
        {
            var ms = new MemoryStream();
            int guard = 0;
            for (uint s = start; s != End && s != Free && ms.Length < size; s = s < (uint)_miniFat.Count ? _miniFat[(int)s] : Free)
            {
                if (++guard > _miniFat.Count + 1) throw new InvalidDataException("mini sector loop");
                // Mini sector n starts at n × miniSectorSize within the mini stream, not within
                // the file.
                long o = s * _miniSectorSize;
                if (o + _miniSectorSize > _miniStream.Length) throw new InvalidDataException("mini sector past end");
                ms.Write(_miniStream, (int)o, _miniSectorSize);
            }
            var raw = ms.ToArray();
            return raw.Length <= size ? raw : raw[..(int)size];
        }

        /// <summary>서랍의 식구들(형제 나무를 따라간다) — 빈 자리는 건너뛰고, 고리가 있어도 멈춘다.</summary>
        private IEnumerable<int> Children(int storage)
        {
            var stack = new Stack<uint>();
            stack.Push(_dir[storage].Child);
            int guard = 0;
            while (stack.Count > 0)
            {
                var i = stack.Pop();
                // Unused sibling links (0xFFFFFFFF) fall outside the list and are skipped; the
                // guard caps yields at the number of entries, so a looped tree still ends.
                if (i >= _dir.Count || ++guard > _dir.Count) continue;
                yield return (int)i;
                stack.Push(_dir[(int)i].Left);
                stack.Push(_dir[(int)i].Right);
            }
        }

        /// <summary>서랍 경로("BodyText/Section0")로 글그릇을 찾는다. 없으면 null.</summary>
        public byte[]? Stream(string path)
        {
            int cur = 0;
            foreach (var part in path.Split('/'))
            {
                // Each path segment is looked up among the current entry's children without regard
                // to case; FirstOrDefault's −1 default signals a missing name.
                int next = Children(cur).FirstOrDefault(i => _dir[i].Name.Equals(part, StringComparison.OrdinalIgnoreCase), -1);
                if (next < 0) return null;
                cur = next;
            }
            var e = _dir[cur];
            if (e.Type != 2) return null;
            // Type 2 marks a stream; its size picks regular sectors (size at or above the cutoff)
            // or the mini stream.
            return e.Size >= _cutoff ? Chain(e.StartSector, e.Size) : MiniChain(e.StartSector, e.Size);
        }
    }
}
