/*
 * These tests run the helper under the shared Wine host with malformed arguments or bad install
 * roots. Each case expects exit code 2, empty standard output and exactly one error line.
 */
using System.IO;
using Xunit;

/// <summary>The arguments and install root that both jobs check before they touch anything.</summary>
[Collection("Wine")]
public sealed class ArgumentTests
{
    /// <summary>
    /// Expected when a flag has no value, when the flags come in a different order (the second case
    /// has both flags with values), or when the exe name is neither accepted name.
    /// </summary>
    private const string Usage = "INVALID_ARGUMENT: --install-root <absolute-directory> --exe-name <UT.exe|UT开发版.exe> [--check-files]";
    private const string NotAbsolute = "INVALID_ROOT: 安装目录必须是非磁盘根的规范绝对路径。";
    private const string NotCanonical = "INVALID_ROOT: 不接受磁盘根或非规范路径。";
    private readonly WineHost host;

    public ArgumentTests(WineHost host) { this.host = host; }

    /// <summary>
    /// The last case adds --check-files to show that this flag does not skip the root check.
    /// </summary>
    [Theory]
    [InlineData(Usage, "--install-root", "C:\\App", "--exe-name")]
    [InlineData(Usage, "--exe-name", "UT.exe", "--install-root", "C:\\App")]
    [InlineData(Usage, "--install-root", "C:\\App", "--exe-name", "Other.exe")]
    [InlineData(NotAbsolute, "--install-root", "C:\\", "--exe-name", "UT.exe")]
    [InlineData(NotAbsolute, "--install-root", "C:/App", "--exe-name", "UT.exe")]
    [InlineData(NotCanonical, "--install-root", "C:\\App\\..\\Other", "--exe-name", "UT.exe")]
    [InlineData(NotCanonical, "--install-root", "C:\\App.", "--exe-name", "UT.exe")]
    [InlineData(NotAbsolute, "--install-root", "C:\\", "--exe-name", "UT.exe", "--check-files")]
    public void RefusesBadArgumentsAndRoots(string message, params string[] arguments)
    {
        // The whole tuple of code, output and error is compared, so any text on standard output
        // also fails a case.
        Assert.Equal((2, "", message), host.RunHelper(arguments));
    }

    [Fact]
    public void RefusesARootThatIsAFile()
    {
        // The root names an existing file, not a folder, so it is refused even though the same
        // name is the expected exe.
        Directory.CreateDirectory(host.Linux("C:\\Plain"));
        File.WriteAllText(host.Linux("C:\\Plain\\UT.exe"), "app");
        Assert.Equal((2, "", "INVALID_ROOT: 安装路径包含非目录。"), host.RunHelper("--install-root", "C:\\Plain\\UT.exe", "--exe-name", "UT.exe"));
    }
}
