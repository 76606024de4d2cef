namespace ValroNor.Tests;

public class DragTests
{
    [Fact]
    public void GesturesOfTheDragWatcher()
    {
        string folder = Path.Combine(Path.GetTempPath(), "valronor-shake-" + Guid.NewGuid().ToString("N"));
        int failed = ShakeTest.Run(folder);
        // The report file becomes the assertion message; a failing run keeps its folder.
        Assert.True(failed == 0, File.ReadAllText(Path.Combine(folder, "report.txt")));
        Directory.Delete(folder, true);
    }
}
