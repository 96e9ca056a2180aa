/*
 * These tests start copies of the app, installed as UT.exe under separate folders, and run the
 * helper against one folder at a time. The counts show that only processes from that folder match,
 * that windowed ones close, and that the rest are forced. They also check that the helper refuses
 * when it was started by a matching process.
 */
using System.Diagnostics;
using Xunit;

/// <summary>The first job: closing the app's processes that run from the install folder.</summary>
[Collection("Wine")]
public sealed class CloseTests
{
    private readonly WineHost host;

    public CloseTests(WineHost host) { this.host = host; }

    [Fact]
    public void ClosesWindowsThenTerminatesOnlyTheCopiesInTheInstallFolder()
    {
        // notepad closes on WM_CLOSE; cmd waiting in `pause` has no window and must be terminated.
        host.InstallApp("C:\\Close\\App", "notepad.exe");
        // A second folder has the same exe name, so any match here would show that the folder path
        // is being ignored.
        host.InstallApp("C:\\Close\\Other", "cmd.exe");
        Process first = host.Start("C:\\Close\\App\\UT.exe");
        Process second = host.Start("C:\\Close\\App\\UT.exe");
        Process other = host.Start("C:\\Close\\Other\\UT.exe", "/c", "pause");
        // Both waits make sure the cmd prompt and both Notepad windows exist before the helper
        // looks for them.
        WineHost.WaitForOutput(other, "Press any key");
        WineHost.WaitForWindows("Untitled - Notepad", 2);

        // Two copies match and both close by window, so none are forced, and the copy in the other
        // folder keeps running.
        Assert.Equal((0, "CLOSED matched=2 closed=2 forced=0", ""), host.RunHelper("--install-root", "C:\\Close\\App", "--exe-name", "UT.exe"));
        Assert.True(first.WaitForExit(3000));
        Assert.True(second.WaitForExit(3000));
        Assert.False(other.HasExited);

        // cmd has no window and is forced, yet it still counts in closed, so closed includes
        // forced processes.
        Assert.Equal((0, "CLOSED matched=1 closed=1 forced=1", ""), host.RunHelper("--install-root", "C:\\Close\\Other", "--exe-name", "UT.exe"));
        Assert.True(other.WaitForExit(3000));

        // Once the copies have exited, a rerun reports no match and still exits 0.
        Assert.Equal((0, "NO_MATCH matched=0 closed=0 forced=0", ""), host.RunHelper("--install-root", "C:\\Close\\App", "--exe-name", "UT.exe"));
    }

    [Fact]
    public void RefusesToCloseTheProcessThatStartedIt()
    {
        // cmd installed as UT.exe launches the helper as its own child, so the parent matches both
        // the root and the exe name.
        host.InstallApp("C:\\Protected", "cmd.exe");
        (int Code, string Out, string Error) result = host.Run("C:\\Protected\\UT.exe", "/c", host.WindowsHelper + " --install-root C:\\Protected --exe-name UT.exe");
        // Refusing its own parent gives exit code 4 and a PROTECTED_PROCESS line on standard
        // error.
        Assert.Equal(4, result.Code);
        Assert.StartsWith("PROTECTED_PROCESS:", result.Error);
    }
}
