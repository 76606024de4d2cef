// Stand-in for the exception type of the SevenZipSharp wrapper, which no package registry serves.
// FileActions.NeedsPassword tests for it; SevenZipEngine throws it when 7-Zip reports an error.
namespace SevenZip;

public class SevenZipException : Exception
{
    public SevenZipException(string message) : base(message) { }
}
