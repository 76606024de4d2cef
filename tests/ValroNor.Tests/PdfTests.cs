using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ValroNor.Tests;

// The PDF jobs through PdfTools.Run, called as Program.RunJob calls it, on PDFs made here.
public sealed class PdfTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder, removed by Dispose.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "valronor-pdf-" + Guid.NewGuid().ToString("N"));
    readonly List<string> _notes = new();

    public PdfTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    // Three pages, 100, 200 and 300 points wide, so a page can be told by its width.
    string ThreePages(string name = "가 문서.pdf")
    {
        var path = Path.Combine(_dir, name);
        using var doc = new PdfDocument();
        foreach (var width in new[] { 100, 200, 300 })
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(150);
        }
        doc.Save(path);
        return path;
    }

    // Answers like the password and page dialogs: AskPages gives the chosen pages, and a null
    // from either cancels.
    static Job Job(Func<string, bool, string?>? password = null, PageChoice? pages = null) =>
        new() { AskPassword = password, AskPages = (_, _) => pages!, Progress = _ => { } };

    string? Run(string op, string file, Job job, string? secret = null) =>
        PdfTools.Run(op, new[] { file }, job, secret, _notes.Add);

    static int[] Widths(string pdf)
    {
        using var doc = Pdfium.Doc.Open(pdf);
        // At 72 dpi one pixel is one point, so the widths come back as 100, 200 and 300.
        return Enumerable.Range(0, doc.PageCount).Select(i => doc.Render(i, 72, 10000).w).ToArray();
    }

    [Fact]
    public void RotateTurnsEveryPageAndBack()
    {
        var turned = Run("rotate:1", ThreePages(), Job())!;
        Assert.Equal("가 문서 (회전).pdf", Path.GetFileName(turned));
        using (var doc = Pdfium.Doc.Open(turned))
            Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(1, doc.RotationOf(i)));

        // Rotations add modulo 4: 1 then 3 is a full turn, back to 0.
        using var back = Pdfium.Doc.Open(Run("rotate:3", turned, Job())!);
        Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(0, back.RotationOf(i)));
    }

    [Fact]
    public void SplitByRangesRemovesPagesOrGivesEachPage()
    {
        var file = ThreePages();

        // The 3 is the page count ranges are checked against.
        var ranges = PdfTools.ParseRanges("1-2, 3", 3, out _)!;
        var folder = Run("split", file, Job(pages: new PageChoice(PageMode.Ranges, ranges)))!;
        Assert.Equal("가 문서 (나눔)", Path.GetFileName(folder));
        var parts = Directory.GetFiles(folder).Order().ToArray();
        // Page numbers are padded to two digits so the names sort in page order.
        Assert.Equal(new[] { "가 문서-01-02.pdf", "가 문서-03.pdf" }, parts.Select(Path.GetFileName));
        Assert.Equal(new[] { 100, 200 }, Widths(parts[0]));
        Assert.Equal(new[] { 300 }, Widths(parts[1]));

        var removed = Run("split", file, Job(pages: new PageChoice(PageMode.Remove, [(2, 2)])))!;
        Assert.Equal("가 문서 (2쪽 뺌).pdf", Path.GetFileName(removed));
        Assert.Equal(new[] { 100, 300 }, Widths(removed));

        var each = Run("split", file, Job(pages: new PageChoice(PageMode.EachPage, [])))!;
        var pages = Directory.GetFiles(each).Order().ToArray();
        Assert.Equal(new[] { "가 문서-01.pdf", "가 문서-02.pdf", "가 문서-03.pdf" }, pages.Select(Path.GetFileName));
        Assert.Equal(new[] { 100, 200, 300 }, pages.Select(p => Widths(p).Single()));

        var all = Assert.Throws<UserMessageException>(() =>
            Run("split", file, Job(pages: new PageChoice(PageMode.Remove, [(1, 3)]))));
        Assert.Equal("모든 쪽을 빼면 남는 것이 없습니다.", all.Message);
    }

    [Fact]
    public void LockThenUnlock()
    {
        const string secret = "비번 123!";
        var locked = Run("lock", ThreePages(), Job(), secret)!;
        var shut = Assert.Throws<Pdfium.OpenException>(() => Pdfium.Doc.Open(locked));
        Assert.True(shut.NeedsPassword);
        using (var doc = Pdfium.Doc.Open(locked, secret))
            Assert.Equal(3, doc.PageCount);

        // The prompt is told the first answer was wrong, and the second one opens the file.
        var retries = new List<bool>();
        // The prompt gets retry false first, then true after a wrong answer.
        var unlocked = Run("unlock", locked, Job(password: (_, retry) =>
        {
            retries.Add(retry);
            return retries.Count == 1 ? "틀림" : secret;
        }))!;
        Assert.Equal(new[] { false, true }, retries);
        using (var doc = Pdfium.Doc.Open(unlocked))
        {
            // A negative revision means the output is not encrypted.
            Assert.True(doc.SecurityRevision < 0);
            Assert.Equal(3, doc.PageCount);
        }

        // A null answer from the prompt becomes UserCancelledException.
        Assert.Throws<UserCancelledException>(() => Run("unlock", locked, Job(password: (_, _) => null)));
    }

    [Fact]
    public void ParseRangesReadsRangesAndRefusesPagesPastTheEnd()
    {
        Assert.Equal(new List<(int, int)> { (1, 2), (3, 3), (4, 9) },
                     PdfTools.ParseRanges("1-2, 3，4~", 9, out var none));
        Assert.Null(none);

        // A range past the last page gives null, and the error names that range.
        Assert.Null(PdfTools.ParseRanges("1, 2-4", 3, out var error));
        Assert.Equal("「2-4」: 이 PDF는 1~3쪽입니다.", error);
    }

    [Fact]
    public void DocTextReadsThePdfTextLayer()
    {
        var path = Path.Combine(_dir, "글.pdf");
        File.WriteAllBytes(path, TextPdf("Hello PDF", "Second page"));
        var text = DocText.Read(path);
        Assert.Contains("Hello PDF", text);
        Assert.Contains("Second page", text);
        // Text keeps page order.
        Assert.True(text.IndexOf("Hello PDF") < text.IndexOf("Second page"));
    }

    // A minimal PDF with one line of Helvetica text a page, since PDFsharp draws no text without
    // a font resolver.
    static byte[] TextPdf(params string[] lines)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", lines.Select((_, i) => $"{4 + 2 * i} 0 R")) + $"] /Count {lines.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        foreach (var (line, i) in lines.Select((l, i) => (l, i)))
        {
            var content = $"BT /F1 18 Tf 20 50 Td ({line}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 100] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            // Length counts characters, which equal bytes only for ASCII. Lines must be ASCII and
            // free of parentheses and backslashes.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The output is ASCII, so the StringBuilder length is the object's byte offset.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 heads the free list. Every entry is exactly 20 bytes: 10-digit offset, space,
        // 5-digit generation, space, flag, space, newline.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref holds the byte offset of the "xref" keyword.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
