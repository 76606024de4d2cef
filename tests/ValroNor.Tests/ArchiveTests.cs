using System.Diagnostics;
using System.IO.Compression;

namespace ValroNor.Tests;

public class ArchiveTests
{
    [Fact]
    public void ExtractListAndCompressThroughSevenZip()
    {
        string folder = Path.Combine(Path.GetTempPath(), "valronor-archive-" + Guid.NewGuid().ToString("N"));
        // src feeds every archive and the compress checks: Korean names, a subfolder, an empty folder.
        Directory.CreateDirectory(Path.Combine(folder, "src", "폴더"));
        Directory.CreateDirectory(Path.Combine(folder, "src", "빈 폴더"));
        File.WriteAllText(Path.Combine(folder, "src", "한글 파일.txt"), "안녕하세요");
        File.WriteAllText(Path.Combine(folder, "src", "폴더", "메모.txt"), "둘째 파일");
        // Random bytes split one 7z in two volumes and make another, unsplit, the largest archive,
        // which the cancel check stops midway. The data folder also turns on the Korean-name check.
        var noise = new byte[1 << 20];
        Random.Shared.NextBytes(noise);
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllBytes(Path.Combine(folder, "data", "small.bin"), noise[..300_000]);
        File.WriteAllBytes(Path.Combine(folder, "data", "large.bin"), noise);

        SevenZip(folder, "-tzip", "-mcu=on", "plain.zip", "src");
        SevenZip(folder, "-t7z", "plain.7z", "src");
        SevenZip(folder, "-t7z", "-mx0", "-v200k", "split.7z", "src", "data/small.bin");
        SevenZip(folder, "-t7z", "-mx0", "large.7z", "src", "data/large.bin");
        SevenZip(folder, "-t7z", "-psecret", "-mhe=on", "enc.7z", "src");
        SevenZip(folder, "-tzip", "-psecret", "enc.zip", "src");
        using (var unsafeZip = ZipFile.Open(Path.Combine(folder, "unsafe.zip"), ZipArchiveMode.Create))
        using (var evil = new StreamWriter(unsafeZip.CreateEntry("../evil.txt").Open()))
            evil.Write("evil");
        // A second refused archive must get its own folder, not the first one's leftovers.
        File.Copy(Path.Combine(folder, "unsafe.zip"), Path.Combine(folder, "unsafe2.zip"));
        File.WriteAllText(Path.Combine(folder, "old.alz"), "ALZ\u0001");
        File.WriteAllText(Path.Combine(folder, "old.egg"), "EGGA");

        int failed = ArchiveTest.Run(folder);
        Assert.True(failed == 0, File.ReadAllText(Path.Combine(folder, "report.txt")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void GridOffersExtractingAndRecompressingForAnArchive()
    {
        string zip = Path.Combine(Path.GetTempPath(), "valronor-grid-" + Guid.NewGuid().ToString("N") + ".zip");
        File.WriteAllBytes(zip, []);
        var g = FileActions.GridFor([zip]);
        File.Delete(zip);

        Assert.Equal(
            [ActionKind.ExtractSmart, ActionKind.ExtractHere, ActionKind.ExtractToFolder, ActionKind.ExtractToDesktop, ActionKind.ExtractElsewhere],
            new[] { FileActions.Right, FileActions.UpLeft, FileActions.UpRight, FileActions.DownLeft, FileActions.Up }
                .Select(i => g[i]?.Option?.Kind));
        Assert.Contains(g[FileActions.DownRight]!.Bag!, c => c?.Option is { Label: "zip으로 다시 압축", Kind: ActionKind.Compress });
    }

    [Fact]
    public void GridKeepsEveryPictureActionWithinReach()
    {
        string dir = Directory.CreateTempSubdirectory("valronor-grid-").FullName;
        string[] jpgs = [Path.Combine(dir, "1.jpg"), Path.Combine(dir, "2.jpg")];
        foreach (var f in jpgs) File.WriteAllBytes(f, []);
        var g = FileActions.GridFor(jpgs);
        Directory.Delete(dir, true);

        // Two pictures that text and code reading take fill 더보기 past its eight cells.
        var reach = new[] { FileActions.Down, FileActions.DownRight }.SelectMany(i => g[i]!.Bag!).Select(c => c?.Option?.Label);
        Assert.Contains("zip으로 압축", reach);
        Assert.Contains("7z로 압축", reach);
    }

    /// <summary>Builds a fixture with 7-Zip's own "a" command, run in folder.</summary>
    private static void SevenZip(string folder, params string[] args)
    {
        var start = new ProcessStartInfo(SevenZipEngine.Exe) { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add("a");
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
