/*
 * Wraps the native PDFium library so the rest of the program can open, create, combine, rotate,
 * render, read text from and close PDF documents. Every native call runs inside a lock on the
 * shared Gate object, and PDFium is initialised once before the first document is made. Doc owns a
 * native document handle together with the stream and pinned handle that the read callback uses.
 * ReadBlock and WriteBlock are entry points that PDFium calls back into while loading and saving.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ValroNor;

// PDFium, called directly.
static partial class Pdfium
{
    /// <summary>
    /// Resolved by the runtime's platform naming, so it finds pdfium.dll on Windows and
    /// libpdfium.so on Linux.
    /// </summary>
    const string Dll = "pdfium";
    /// <summary>
    /// Read and set only under Gate, so FPDF_InitLibrary runs just once per process.
    /// </summary>
    static bool _ready;

    [DllImport(Dll)] static extern void FPDF_InitLibrary();
    [DllImport(Dll)] static extern uint FPDF_GetLastError();
    [DllImport(Dll)] static extern void FPDF_CloseDocument(nint doc);
    [DllImport(Dll)] static extern int FPDF_GetPageCount(nint doc);
    [DllImport(Dll)] static extern nint FPDF_CreateNewDocument();
    // pageRange is "A,B,C" (1-based) or null for all; index is where in dest to splice.
    [DllImport(Dll)] static extern unsafe int FPDF_ImportPages(nint dest, nint src, byte* pageRange, int index);
    [DllImport(Dll)] static extern uint FPDF_GetDocPermissions(nint doc);
    [DllImport(Dll)] static extern uint FPDF_GetDocUserPermissions(nint doc);
    [DllImport(Dll)] static extern int FPDF_GetSecurityHandlerRevision(nint doc);

    [DllImport(Dll)] static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Dll)] static extern void FPDF_ClosePage(nint page);
    [DllImport(Dll)] static extern int FPDFPage_GetRotation(nint page);
    [DllImport(Dll, EntryPoint = "FPDFPage_SetRotation")] static extern void FPDFPage_SetRotation(nint page, int rotate);
    [DllImport(Dll)] static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Dll)] static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Dll)] static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Dll)] static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Dll)] static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(Dll)] static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Dll)] static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Dll)] static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Dll)] static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Dll)] static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Dll)] static extern unsafe int FPDFText_GetText(nint textPage, int start, int count, ushort* result);
    [DllImport(Dll)] static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);

    /// <summary>
    /// Same numbers as PDFium's FPDF_ERR codes, so FPDF_GetLastError results can be compared
    /// against them directly.
    /// </summary>
    public const uint ErrSuccess = 0, ErrUnknown = 1, ErrFile = 2, ErrFormat = 3, ErrPassword = 4, ErrSecurity = 5, ErrPage = 6;
    /// <summary>
    /// Flag values passed through Save to PDFium's save call.
    /// </summary>
    public const uint SaveNoIncremental = 2;
    public const uint SaveRemoveSecurity = 3;

    // FPDF_ANNOT — draw annotations as well.
    const int RenderAnnotations = 0x01;

    static void Init()
    {
        if (_ready) return;
        FPDF_InitLibrary();
        _ready = true;
    }

    /// <summary>
    /// C# lock is re-entrant, so a method that already holds Gate can still read PageCount, which
    /// takes the lock again.
    /// </summary>
    public static readonly object Gate = new();   // Pdfium calls are serialised

    public sealed class OpenException : Exception
    {
        public uint Code { get; }
        /// <summary>
        /// NeedsPassword lets a caller tell a wrong or missing password (code 4) apart from other
        /// failures and try again with Open(path, password).
        /// </summary>
        public OpenException(uint code) : base("PDFium could not open the file (error " + code + ")") { Code = code; }
        public bool NeedsPassword => Code == ErrPassword;
    }

    /// <summary>
    /// PDFium calls this through a function pointer to read size bytes at position. An exception
    /// must not escape an UnmanagedCallersOnly method, so every failure becomes a 0 return.
    /// </summary>
    [UnmanagedCallersOnly]
    static unsafe int ReadBlock(nint param, uint position, byte* buffer, uint size)
    {
        try
        {
            // param is a GCHandle that wraps the FileStream. Seeking on each call lets PDFium read
            // blocks in any order.
            var gc = (GCHandle)param;
            var fs = (FileStream)gc.Target;
            fs.Position = position;
            var dst = new Span<byte>(buffer, (int)size);
            // Read may return fewer bytes than asked, so it loops until the span is full. Hitting
            // end of file first means the block can't be delivered.
            while (dst.Length > 0)
            {
                int n = fs.Read(dst);
                if (n <= 0) return 0; // short read = error, per the contract
                dst = dst[n..];
            }
            return 1;
        }
        catch { return 0; }
    }

    // Target captured outside the callback; written synchronously inside.
    static Stream _writeTarget;

    /// <summary>
    /// The self pointer is ignored and output goes to the single static _writeTarget. Only one save
    /// can run at a time, and Save holding Gate keeps it that way.
    /// </summary>
    [UnmanagedCallersOnly]
    static unsafe int WriteBlock(FileWrite* self, byte* data, uint size)
    {
        try
        {
            _writeTarget.Write(new ReadOnlySpan<byte>(data, (int)size));
            return 1;
        }
        catch { return 0; }
    }

    public sealed partial class Doc : IDisposable
    {
        public nint Handle { get; private set; }
        FileStream _stream;
        GCHandle _pin;

        /// <summary>
        /// Private, so a Doc comes only from Open or CreateNew.
        /// </summary>
        Doc() { }

        public static Doc Open(string path, string? password = null)
        {
            lock (Gate) return OpenCore(path, password);
        }

        public static Doc CreateNew()
        {
            // Init and creation take the lock separately, so another thread can run a native call
            // between them.
            lock (Gate) Init();
            var d = new Doc();
            lock (Gate) d.Handle = FPDF_CreateNewDocument();
            if (d.Handle == 0) throw new InvalidOperationException("FPDF_CreateNewDocument failed");
            return d;
        }

        public int PageCount    { get { lock (Gate) return FPDF_GetPageCount(Handle); } }
        public int SecurityRevision { get { lock (Gate) return FPDF_GetSecurityHandlerRevision(Handle); } }

        // What the document says is allowed.
        public uint Permissions     { get { lock (Gate) return FPDF_GetDocPermissions(Handle); } }
        public uint UserPermissions { get { lock (Gate) return FPDF_GetDocUserPermissions(Handle); } }

        // range is "2,4,7" (1-based) or null for all
        public unsafe void Import(Doc source, string range)
        {
            // PDFium wants a NUL-terminated byte string. A null range becomes a null pointer,
            // which tells PDFium to import all pages.
            var r = range == null ? null : Encoding.ASCII.GetBytes(range + "\0");
            // Passing PageCount as the splice index appends the pages after the existing ones. A
            // 3-page document gets the new pages at index 3 onward.
            lock (Gate)
                fixed (byte* p = r)
                    if (FPDF_ImportPages(Handle, source.Handle, p, PageCount) == 0)
                        throw new InvalidDataException("pages could not be copied" + (range == null ? "" : " (" + range + ")"));
        }

        public void Save(string path, uint flags)
        {
            lock (Gate) SaveCore(path, flags);
        }

        // Adds quarterTurns×90 to each page's own rotation tag.
        public void Rotate(int quarterTurns, Action<double> progress, System.Threading.CancellationToken ct)
        {
            // Gate is taken per page rather than for the whole loop, so other callers can get in
            // between pages. An empty document never reports progress.
            int n = PageCount;
            for (int i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                lock (Gate) RotateOne(i, quarterTurns);
                // Progress after each page, e.g. with 4 pages it reports 0.25, 0.5, 0.75, 1.
                progress?.Invoke((i + 1.0) / n);
            }
        }

        void RotateOne(int i, int quarterTurns)
        {
            nint p = FPDF_LoadPage(Handle, i);
            if (p == 0) throw new InvalidDataException($"page {i + 1} could not be read");
            try
            {
                int r = FPDFPage_GetRotation(p);
                // Double modulo keeps negative turns in 0..3. For example, rotation 1 with
                // quarterTurns −3 gives −2 % 4 = −2, then +4 = 2, and 2 % 4 = 2.
                FPDFPage_SetRotation(p, ((r + quarterTurns) % 4 + 4) % 4);
            }
            finally { FPDF_ClosePage(p); }
        }

        // The page's own /Rotate tag, on its own.
        public int RotationOf(int index) { lock (Gate) return RotationCore(index); }

        /// <summary>
        /// Caller holds Gate. The page is loaded just to read its rotation and is closed again in
        /// finally.
        /// </summary>
        int RotationCore(int index)
        {
            nint p = FPDF_LoadPage(Handle, index);
            try   { return FPDFPage_GetRotation(p); }
            finally { FPDF_ClosePage(p); }
        }

        // index is 0-based. dpi maps to points at 72; the longer
        // side is capped at maxSide.
        public (int w, int h, int stride, byte[] bgra) Render(int index, double dpi, int maxSide)
        {
            lock (Gate) return RenderCore(index, dpi, maxSide);
        }

        (int w, int h, int stride, byte[] bgra) RenderCore(int index, double dpi, int maxSide)
        {
            // Caller holds Gate. The page, then the bitmap, are each released in finally, in
            // reverse order.
            nint p = FPDF_LoadPage(Handle, index);
            if (p == 0) throw new InvalidDataException($"page {index + 1} could not be read");
            try
            {
                double pw = FPDF_GetPageWidthF(p), ph = FPDF_GetPageHeightF(p);
                double scale = dpi / 72.0;
                // Example: a 612×792 pt page at 150 dpi scales by 2.083 to about 1650 px tall.
                // With maxSide 1000 the scale becomes 1000/792 ≈ 1.263, which gives 773×1000.
                if (Math.Max(pw, ph) * scale > maxSide) scale = maxSide / Math.Max(pw, ph);
                // Max(1, …) stops a tiny page from rounding to a zero-sized bitmap.
                int w = Math.Max(1, (int)Math.Round(pw * scale));
                int h = Math.Max(1, (int)Math.Round(ph * scale));

                nint bmp = FPDFBitmap_Create(w, h, 0);
                if (bmp == 0) throw new OutOfMemoryException($"page {index + 1}: {w}×{h} bitmap");
                try
                {
                    // The bitmap has no alpha channel, so it is painted opaque white first and
                    // pages without a background show on white.
                    FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                    FPDF_RenderPageBitmap(bmp, p, 0, 0, w, h, 0, RenderAnnotations);

                    int stride = FPDFBitmap_GetStride(bmp);
                    // Each row may be wider than w×4 bytes, so the copy covers stride×h bytes and
                    // the caller gets stride to walk the rows.
                    var bgra = new byte[stride * h];
                    Marshal.Copy(FPDFBitmap_GetBuffer(bmp), bgra, 0, bgra.Length);
                    return (w, h, stride, bgra);
                }
                finally { FPDFBitmap_Destroy(bmp); }
            }
            finally { FPDF_ClosePage(p); }
        }

        // All text of a page, with \n line breaks.
        public unsafe string PageText(int index)
        {
            // A page or text page that fails to load, or one with no characters, gives an empty
            // string instead of an exception.
            lock (Gate)
            {
                nint p = FPDF_LoadPage(Handle, index);
                if (p == 0) return "";
                try
                {
                    nint tp = FPDFText_LoadPage(p);
                    if (tp == 0) return "";
                    try
                    {
                        int n = FPDFText_CountChars(tp);
                        if (n <= 0) return "";
                        // One extra slot because FPDFText_GetText writes a terminating character
                        // after the count requested.
                        var buf = new ushort[n + 1];
                        fixed (ushort* b = buf) FPDFText_GetText(tp, 0, n, b);
                        // Windows line endings → \n; the bogus \0 pdfium appends is dropped.
                        fixed (ushort* b = buf)
                            return new string((char*)b, 0, n)
                                .Replace("\r\n", "\n").Replace("\0", "");
                    }
                    finally { FPDFText_ClosePage(tp); }
                }
                finally { FPDF_ClosePage(p); }
            }
        }

        public void Dispose()
        {
            lock (Gate) DisposeCore();
        }

        /// <summary>
        /// Safe to call twice, since each resource is checked and then cleared. The document is
        /// closed before the pin and stream are released, so no read callback can reach them once
        /// they are gone.
        /// </summary>
        unsafe void DisposeCore()
        {
            if (Handle != 0) { FPDF_CloseDocument(Handle); Handle = 0; }
            if (_access != null) { NativeMemory.Free(_access); _access = null; }
            if (_pin.IsAllocated) _pin.Free();
            _stream?.Dispose();
            _stream = null;
        }
    }
}
