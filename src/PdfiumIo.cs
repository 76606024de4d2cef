using System.Runtime.InteropServices;

namespace ValroNor;

// The other half of the PDFium wrapper: documents are read from and written to files through
// callbacks, so that Korean paths work and a big file is never loaded whole.
static partial class Pdfium
{
    // FPDF_FILEWRITE. PDFium passes the struct back to WriteBlock.
    unsafe struct FileWrite
    {
        public int Version;
        public delegate* unmanaged<FileWrite*, byte*, uint, int> WriteBlock;
    }

    // FPDF_FILEACCESS. FileLen is an unsigned long, which is 8 bytes on Linux and 4 on Windows.
    unsafe struct FileSource
    {
        public CULong FileLen;
        public delegate* unmanaged<nint, uint, byte*, uint, int> GetBlock;
        public nint Param;
    }

    [DllImport(Dll)]
    static extern unsafe nint FPDF_LoadCustomDocument(FileSource* access, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport(Dll)] static extern unsafe int FPDF_SaveAsCopy(nint doc, FileWrite* write, CULong flags);

    public sealed partial class Doc
    {
        // Freed in DisposeCore, after the document that reads through it is closed.
        unsafe FileSource* _access;

        static unsafe Doc OpenCore(string path, string? password)
        {
            Init();
            var d = new Doc();
            try
            {
                // The stream stays open for the document's life: PDFium reads pages lazily.
                d._stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                d._pin = GCHandle.Alloc(d._stream);
                d._access = (FileSource*)NativeMemory.AllocZeroed((nuint)sizeof(FileSource));
                d._access->FileLen = new CULong((nuint)d._stream.Length);
                d._access->GetBlock = &ReadBlock;
                d._access->Param = GCHandle.ToIntPtr(d._pin);
                d.Handle = FPDF_LoadCustomDocument(d._access, password);
                if (d.Handle == 0) throw new OpenException(FPDF_GetLastError());
                return d;
            }
            catch
            {
                d.DisposeCore();
                throw;
            }
        }

        unsafe void SaveCore(string path, uint flags)
        {
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            _writeTarget = fs;
            try
            {
                var write = new FileWrite { Version = 1, WriteBlock = &Pdfium.WriteBlock };
                if (FPDF_SaveAsCopy(Handle, &write, new CULong(flags)) == 0)
                    throw new IOException("PDFium could not save the file");
            }
            finally { _writeTarget = null!; }
        }
    }
}
