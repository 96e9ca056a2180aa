/*
 * These tests cover --check-files. It counts the install root plus every folder and file under it
 * and exits 0, or reports a missing root as zero entries. If another process holds an entry open,
 * it names that entry on standard error and exits 7.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>The second job: --check-files, looking for entries that another process holds open.</summary>
[Collection("Wine")]
public sealed class CheckFilesTests
{
    private readonly WineHost host;

    public CheckFilesTests(WineHost host) { this.host = host; }

    [Fact]
    public void CountsTheFolderAndEveryEntryUnderIt()
    {
        Directory.CreateDirectory(host.Linux("C:\\Tree\\data\\deep"));
        File.WriteAllText(host.Linux("C:\\Tree\\UT.exe"), "app");
        File.WriteAllText(host.Linux("C:\\Tree\\data\\deep\\settings.ini"), "x=1");
        // The folder, UT.exe, data, deep and settings.ini.
        Assert.Equal((0, "FILES_OK checked=5", ""), host.RunHelper("--install-root", "C:\\Tree", "--exe-name", "UT.exe", "--check-files"));
    }

    [Fact]
    public void AMissingFolderHasNoFiles()
    {
        // Neither the root nor its parent exists, yet this counts as success.
        Assert.Equal((0, "NO_EXISTING_FILES checked=0", ""), host.RunHelper("--install-root", "C:\\Missing\\App", "--exe-name", "UT.exe", "--check-files"));
    }

    [Fact]
    public void AFolderHeldAsCurrentDirectoryIsLocked()
    {
        Directory.CreateDirectory(host.Linux("C:\\Locked\\data"));
        // cmd makes the data folder its current directory and then waits at pause, so the folder
        // stays held for as long as cmd runs.
        Process holder = host.Start("cmd", "/c", "cd /d C:\\Locked\\data && pause");
        // Waiting for the prompt ensures the directory change has happened before the helper
        // checks.
        WineHost.WaitForOutput(holder, "Press any key");
        (int Code, string Out, string Error) result = host.RunHelper("--install-root", "C:\\Locked", "--exe-name", "UT.exe", "--check-files");
        Assert.Equal(7, result.Code);
        // The held entry is given relative to the root, in quotes, and comes before the final
        // blocked line on standard error.
        Assert.StartsWith("FILE_LOCKED relative=\"data\" Win32=32\r\n", result.Error);
        Assert.EndsWith("FILE_CHECK_BLOCKED: 现有安装文件被占用，未关闭任何进程或窗口。", result.Error);
    }
}
