using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Runs the published helper under Wine, Windows' stand-in here, in a fresh WINEPREFIX of its own
/// under a temporary folder, and ends every Wine process of that prefix when the tests are done.
/// </summary>
public sealed class WineHost : IDisposable
{
    private readonly string folder;
    private readonly string prefix;
    private readonly List<Process> started = new List<Process>();
    private readonly string helper;

    public WineHost()
    {
        string repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "src", "InstallerProcess.csproj")))
            repository = Path.GetDirectoryName(repository.TrimEnd('/'));
        helper = Path.Combine(repository, "out", "InstallerProcess.exe");
        if (!File.Exists(helper))
            throw new InvalidOperationException("Publish the helper to out/ first, as the README's test command does: " + helper);
        folder = Directory.CreateTempSubdirectory("installer-process-").FullName;
        prefix = Path.Combine(folder, "prefix");
        Directory.CreateDirectory(prefix);
        // wineboot leaves wineserver running, which would hold redirected output open, so its
        // output is not redirected.
        using (Process boot = Process.Start(Info(false, "wineboot", "-i"))) boot.WaitForExit();
    }

    /// <summary>The helper as a Windows path, for a Windows program that starts it.</summary>
    internal string WindowsHelper { get { return "Z:" + helper.Replace('/', '\\'); } }

    /// <summary>The Linux path of a path on the prefix's C: drive.</summary>
    internal string Linux(string windowsPath)
    {
        return Path.Combine(prefix, "drive_c", windowsPath.Substring(3).Replace('\\', '/'));
    }

    /// <summary>Copies one of Wine's own programs into the folder as UT.exe, the app's stand-in.</summary>
    internal void InstallApp(string root, string program)
    {
        Directory.CreateDirectory(Linux(root));
        File.Copy(Linux("C:\\windows\\system32\\" + program), Linux(root + "\\UT.exe"), true);
    }

    /// <summary>Runs a program under Wine to its end: its exit code, stdout and stderr.</summary>
    internal (int Code, string Out, string Error) Run(params string[] arguments)
    {
        using (Process process = Process.Start(Info(true, arguments)))
        {
            process.StandardInput.Close();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return (process.ExitCode, output.Result.Trim(), error.Result.Trim());
        }
    }

    /// <summary>Runs the helper under Wine, as an installer would, with these arguments.</summary>
    internal (int Code, string Out, string Error) RunHelper(params string[] arguments)
    {
        string[] command = new string[arguments.Length + 1];
        command[0] = helper;
        arguments.CopyTo(command, 1);
        return Run(command);
    }

    /// <summary>
    /// Starts a program under Wine that runs on, with its stdin held open so that `pause` waits.
    /// </summary>
    internal Process Start(params string[] arguments)
    {
        Process process = Process.Start(Info(true, arguments));
        started.Add(process);
        return process;
    }

    /// <summary>Reads a started program's stdout until the text shows, so the test knows it is ready.</summary>
    internal static void WaitForOutput(Process process, string text)
    {
        StringBuilder seen = new StringBuilder();
        while (seen.ToString().IndexOf(text, StringComparison.Ordinal) < 0)
        {
            int character = process.StandardOutput.Read();
            Assert.True(character >= 0, "ended before it printed \"" + text + "\": " + seen);
            seen.Append((char)character);
        }
    }

    /// <summary>
    /// Waits until the X display shows the given number of windows with this title: a window the
    /// helper can post WM_CLOSE to exists only once its program has shown it.
    /// </summary>
    internal static void WaitForWindows(string title, int count)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            ProcessStartInfo info = new ProcessStartInfo("xwininfo", "-root -children") { RedirectStandardOutput = true };
            string tree;
            using (Process windows = Process.Start(info))
            {
                tree = windows.StandardOutput.ReadToEnd();
                windows.WaitForExit();
            }
            int shown = tree.Split("\"" + title + "\"").Length - 1;
            if (shown >= count) return;
            // The helper's own 12 second limit bounds the wait for a program to show its window.
            Assert.True(clock.ElapsedMilliseconds < 12000, shown + " of " + count + " windows \"" + title + "\" shown");
            Thread.Sleep(100);
        }
    }

    private ProcessStartInfo Info(bool redirect, params string[] arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo("wine", arguments);
        info.Environment["WINEPREFIX"] = prefix;
        info.Environment["WINEDEBUG"] = "-all";
        info.Environment["LANG"] = "C.UTF-8";
        info.RedirectStandardInput = redirect;
        info.RedirectStandardOutput = redirect;
        info.RedirectStandardError = redirect;
        return info;
    }

    public void Dispose()
    {
        ProcessStartInfo info = new ProcessStartInfo("wineserver", "-k");
        info.Environment["WINEPREFIX"] = prefix;
        using (Process kill = Process.Start(info)) kill.WaitForExit();
        foreach (Process process in started)
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
        Directory.Delete(folder, true);
    }
}

[CollectionDefinition("Wine")]
public sealed class WineCollection : ICollectionFixture<WineHost> {}
