namespace ValroNor.Tests;

/// <summary>The silent removal command that 컴퓨터 정리 builds from an uninstall entry.</summary>
public class PcCleanTests
{
    private const string Code = "{6B1C8F3A-2D4E-4F50-9A7B-1C2D3E4F5A6B}";

    [Fact]
    public void SilentSwitchesByKindOfUninstaller()
    {
        // Windows Installer: /I would open the repair dialog, so the product code is removed with /x.
        Assert.Equal(("msiexec.exe", "/x " + Code + " /qn /norestart"), PcClean.Command(null, "MsiExec.exe /I" + Code));
        Assert.Equal(("C:\\Program Files\\A\\un.exe", "/quiet"), PcClean.Command("\"C:\\Program Files\\A\\un.exe\" /quiet", "x.exe"));
        Assert.Equal(("C:\\P\\unins000.exe", "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"), PcClean.Command(null, "\"C:\\P\\unins000.exe\""));
        // NSIS names that also begin with "unins" keep NSIS's switch, and an unquoted path with spaces is cut after .exe.
        Assert.Equal(("C:\\Program Files (x86)\\Wizvera\\uninstall.exe", "/S"), PcClean.Command(null, "C:\\Program Files (x86)\\Wizvera\\uninstall.exe"));
        Assert.Equal(("C:\\W\\uninst.exe", "/S"), PcClean.Command(null, "C:\\W\\uninst.exe /S"));
        Assert.Null(PcClean.Command(null, " "));
    }
}
