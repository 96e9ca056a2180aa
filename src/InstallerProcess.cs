/*
 * Closes running copies of the application installed under a given root, or with --check-files
 * only checks the existing install tree for locked entries. In closing mode the helper validates
 * the root, reads its own token user SID and session, and takes one toolhelp snapshot. It keeps
 * processes whose full image path equals root plus exe name, that share that SID and session, and
 * that are not the helper or one of its ancestors. It posts WM_CLOSE to their visible windows,
 * waits briefly, re-verifies and terminates survivors, then takes a fresh snapshot to catch
 * restarts. All phases share one 12-second budget counted by Clock, and each outcome maps to an
 * exit code: 0, 2, 3, 4, 5, 6 or 7.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal static class InstallerProcess
{
    /// <summary>
    /// Carries the process exit code with its message; Main catches it, prints the message to
    /// stderr and returns Code.
    /// </summary>
    private sealed class Failure : Exception
    {
        internal readonly int Code;
        internal Failure(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// A process selected for closing. Handle is opened with query, synchronize and terminate
    /// rights, and Created is the creation time read when it was selected, which Verify compares
    /// before every close or terminate.
    /// </summary>
    private sealed class Target : IDisposable
    {
        internal uint Id;
        internal SafeProcessHandle Handle;
        internal long Created;

        public void Dispose()
        {
            if (Handle != null)
                Handle.Dispose();
        }
    }

    /// <summary>
    /// SID is the token user in string form, Session is the token session id, and Created is the
    /// 64-bit creation FILETIME from GetProcessTimes.
    /// </summary>
    private sealed class Identity
    {
        internal string Sid;
        internal uint Session;
        internal long Created;
    }

    /// <summary>
    /// Built from one toolhelp pass: Parents maps every listed pid to its parent pid, and
    /// Candidates holds the pids whose exe file name matched, in enumeration order.
    /// </summary>
    private sealed class Snapshot
    {
        internal readonly Dictionary<uint, uint> Parents = new Dictionary<uint, uint>();
        internal readonly List<uint> Candidates = new List<uint>();
    }

    /// <summary>
    /// The three handle types all release through CloseHandle; separate types let each P/Invoke
    /// return the kind of handle it opens.
    /// </summary>
    private sealed class SafeProcessHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeProcessHandle() : base(true) {}
        protected override bool ReleaseHandle() { return CloseHandle(handle); }
    }

    private sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeTokenHandle() : base(true) {}
        protected override bool ReleaseHandle() { return CloseHandle(handle); }
    }

    private sealed class SafeSnapshotHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeSnapshotHandle() : base(true) {}
        protected override bool ReleaseHandle() { return CloseHandle(handle); }
    }

    /// <summary>
    /// Matches the BY_HANDLE_FILE_INFORMATION layout; only Attributes is read by this code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        internal FileAttributes Attributes;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Created;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Written;
        internal uint Volume;
        internal uint SizeHigh;
        internal uint SizeLow;
        internal uint Links;
        internal uint IndexHigh;
        internal uint IndexLow;
    }

    /// <summary>
    /// Mirrors PROCESSENTRY32W; Size must be set before Process32First, and Name is a fixed
    /// 260-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        internal uint Size;
        internal uint Usage;
        internal uint Id;
        internal UIntPtr DefaultHeap;
        internal uint ModuleId;
        internal uint Threads;
        internal uint ParentId;
        internal int Priority;
        internal uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string Name;
    }

    /// <summary>
    /// Mirrors RM_PROCESS_INFO, with fixed-size name and service buffers so an array of it can be
    /// passed to RmGetList.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RestartManagerProcess
    {
        internal RestartManagerUniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        internal string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        internal string Service;
        internal uint Type;
        internal uint Status;
        internal uint Session;
        [MarshalAs(UnmanagedType.Bool)]
        internal bool Restartable;
    }

    private struct RestartManagerUniqueProcess
    {
        internal uint Id;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Created;
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
    /// <summary>
    /// Query is limited query access, and Synchronize is what lets Alive poll a handle with
    /// WaitForSingleObject.
    /// </summary>
    private const uint Query = 0x1000;
    private const uint Synchronize = 0x00100000;
    private const uint Terminate = 0x00000001;
    private const uint WaitObject = 0x00000000;
    private const uint WaitTimeout = 0x00000102;
    private const uint WaitFailed = 0xffffffff;
    /// <summary>
    /// TotalMilliseconds is one absolute budget measured from Clock, not a per-phase limit. The
    /// WM_CLOSE grace period is capped by it, and the file check stops at 11 s so it can report its
    /// own timeout before the 12-second join limit.
    /// </summary>
    private const int TotalMilliseconds = 12000;
    private const int CloseMilliseconds = 3000;
    private const int FileCheckMilliseconds = 11000;
    private const int MaxFileEntries = 100000;
    private const int MaxDirectoryDepth = 128;
    /// <summary>
    /// Opening an entry with DELETE access fails with a sharing violation while another handle on
    /// it denies delete sharing. OpenReparsePoint opens a link itself instead of its target, and
    /// BackupSemantics is required to open directories.
    /// </summary>
    private const uint DeleteAccess = 0x00010000;
    private const uint ShareReadWriteDelete = 7;
    private const uint OpenExisting = 3;
    private const uint OpenReparsePoint = 0x00200000;
    private const uint BackupSemantics = 0x02000000;
    /// <summary>
    /// Initialized with the class before Main runs, so every deadline counts from helper start.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Set on the file-check worker thread and read on the main thread after Join times out, hence
    /// volatile.
    /// </summary>
    private static volatile bool FileLockDetected;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, uint flags, StringBuilder key);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint fileCount, string[] files, uint processCount, RestartManagerUniqueProcess[] processes, uint serviceCount, string[] services);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RestartManagerProcess[] processes, out uint reasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint id);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle handle, uint code);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle handle, uint flags, StringBuilder path, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle handle, out long created, out long exited, out long kernel, out long user);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeTokenHandle token, int type, IntPtr buffer, uint length, out uint required);

    /// <summary>
    /// Second binding of GetTokenInformation that writes a 4-byte value directly into an out uint,
    /// used for the token session id.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    private static extern bool GetTokenSession(SafeTokenHandle token, int type, out uint value, uint length, out uint required);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeSnapshotHandle CreateToolhelp32Snapshot(uint flags, uint id);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32First(SafeSnapshotHandle snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32Next(SafeSnapshotHandle snapshot, ref ProcessEntry entry);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint id);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);

    private static int Main(string[] args)
    {
        List<Target> targets = new List<Target>();
        try
        {
            // UTF-8 without a BOM keeps the ASCII status tokens at the start of the stream
            // parseable. AutoFlush makes sure every line is written even on early return.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            // Accepts exactly four arguments, or five with --check-files last. The exe name must
            // be one of two literals, so no path separator can reach Path.Combine.
            if ((args.Length != 4 && args.Length != 5) || args[0] != "--install-root" || args[2] != "--exe-name" ||
                (args[3] != "UT.exe" && args[3] != "UT开发版.exe") || (args.Length == 5 && args[4] != "--check-files"))
                throw new Failure(2, "INVALID_ARGUMENT: --install-root <absolute-directory> --exe-name <UT.exe|UT开发版.exe> [--check-files]");
            // Check mode returns before any process is opened, so it never closes processes or
            // windows.
            if (args.Length == 5)
                return CheckFilesBounded(args[1]);
            string root = ValidateRoot(args[1]);
            string expected = Path.Combine(root, args[3]);
            Identity caller;
            // Opens the helper's own process to read the SID and session that every target must
            // match.
            using (SafeProcessHandle current = OpenProcess(Query | Synchronize, false, GetCurrentProcessId()))
            {
                if (current.IsInvalid)
                    throw NativeFailure("读取辅助程序身份", Marshal.GetLastWin32Error());
                caller = ReadIdentity(current);
            }
            Snapshot snapshot = ReadSnapshot(args[3]);
            // The helper and its ancestors; a matching process in this set aborts with code 4
            // instead of being skipped.
            HashSet<uint> protectedIds = ProtectedProcesses(snapshot);
            Collect(snapshot, expected, caller, protectedIds, targets);
            if (targets.Count == 0)
            {
                Console.WriteLine("NO_MATCH matched=0 closed=0 forced=0");
                return 0;
            }
            int matched = targets.Count;
            int forced = 0;
            // Windows get a close request first, so targets can exit on their own before being
            // forced.
            CloseWindows(targets, expected, caller);
            // The grace period cannot run past the total budget. With 1 s elapsed, closeUntil =
            // min(4000, 12000) = 4000; with 10 s elapsed, it is min(13000, 12000) = 12000.
            long closeUntil = Math.Min(Clock.ElapsedMilliseconds + CloseMilliseconds, TotalMilliseconds);
            while (Clock.ElapsedMilliseconds < closeUntil && AnyAlive(targets))
                Pause();
            foreach (Target target in targets)
            {
                CheckDeadline();
                if (!Alive(target.Handle))
                    continue;
                // Re-reads creation time, image path and owner through the held handle right
                // before terminating; any difference throws instead of killing.
                Verify(target, expected, caller);
                // A failed TerminateProcess is tolerated only if the process has already exited.
                // forced counts only successful calls.
                if (!TerminateProcess(target.Handle, 0))
                {
                    int code = Marshal.GetLastWin32Error();
                    if (Alive(target.Handle)) throw NativeFailure("终止已核验进程 " + target.Id, code);
                }
                else forced++;
            }
            // Waits for every target to exit; CheckDeadline bounds this loop with code 5.
            while (AnyAlive(targets)) { CheckDeadline(); Pause(); }
            List<Target> recheck = new List<Target>();
            try
            {
                // A fresh snapshot reuses the first protected set. Any newly matching process
                // means the app was started again, which fails with code 5.
                Collect(ReadSnapshot(args[3]), expected, caller, protectedIds, recheck);
                if (recheck.Count != 0) throw new Failure(5, "PROCESS_RESTARTED: 目标进程重新启动，请关闭应用后重试安装。");
            }
            finally { foreach (Target target in recheck) target.Dispose(); }
            // closed equals matched because this line is reached only after every target has
            // exited.
            Console.WriteLine("CLOSED matched=" + matched + " closed=" + matched + " forced=" + forced);
            return 0;
        }
        catch (Failure failure)
        {
            Console.Error.WriteLine(failure.Message);
            return failure.Code;
        }
        catch (Exception exception)
        {
            // Any exception other than Failure is reported with code 6.
            Console.Error.WriteLine("HELPER_FAILED: " + exception.GetType().Name + ": " + exception.Message);
            return 6;
        }
        finally
        {
            // Releases every target handle on all exit paths, including failures.
            foreach (Target target in targets) target.Dispose();
        }
    }

    /// <summary>
    /// Returns the canonical absolute root or throws with code 2. For example, "C:\Apps\UT\"
    /// becomes "C:\Apps\UT" and is accepted; "C:\" fails the length check; "C:\Apps\..\UT" fails
    /// because its full path "C:\UT" differs from the typed path.
    /// </summary>
    private static string ValidateRoot(string raw)
    {
        // Requires a drive letter, a colon and a backslash. It rejects forward slashes, wildcards,
        // quotes, angle brackets, pipes and any further colon; the colon search starts at index 2,
        // so the drive colon is not counted.
        if (string.IsNullOrEmpty(raw) || raw.Length < 4 || !((raw[0] >= 'A' && raw[0] <= 'Z') || (raw[0] >= 'a' && raw[0] <= 'z')) ||
            raw[1] != ':' || raw[2] != '\\' || raw.IndexOfAny(new[] { '/', '*', '?', '"', '<', '>', '|' }) >= 0 || raw.IndexOf(':', 2) >= 0)
            throw new Failure(2, "INVALID_ROOT: 安装目录必须是非磁盘根的规范绝对路径。");
        // Only one trailing backslash is removed. With a doubled one, the path is rejected either
        // by the comparison or by the empty-segment check below.
        string typed = raw.EndsWith("\\", StringComparison.Ordinal) ? raw.Substring(0, raw.Length - 1) : raw;
        string full;
        try { full = Path.GetFullPath(typed); }
        catch (Exception exception) { throw new Failure(2, "INVALID_ROOT: " + exception.Message); }
        if (full.Length <= 3 || !string.Equals(typed, full, StringComparison.OrdinalIgnoreCase))
            throw new Failure(2, "INVALID_ROOT: 不接受磁盘根或非规范路径。");
        // Walks every prefix below the drive root so that each existing ancestor is checked, not
        // just the final directory.
        string current = full.Substring(0, 3);
        string[] parts = full.Substring(3).Split('\\');
        foreach (string part in parts)
        {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) ||
                part.EndsWith(" ", StringComparison.Ordinal)) throw new Failure(2, "INVALID_ROOT: 不接受空段、点段或末尾空格/句点。");
            foreach (char character in part) if (char.IsControl(character)) throw new Failure(2, "INVALID_ROOT: 不接受控制字符。");
            current = Path.Combine(current, part);
            try
            {
                // Existing prefixes must be plain directories. Missing ones pass, since the
                // install directory may not exist yet.
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new Failure(2, "INVALID_ROOT: 不接受重解析点安装路径。");
                if ((attributes & FileAttributes.Directory) == 0) throw new Failure(2, "INVALID_ROOT: 安装路径包含非目录。");
            }
            catch (FileNotFoundException) {}
            catch (DirectoryNotFoundException) {}
            catch (UnauthorizedAccessException) { throw NativeFailure("读取安装目录", 5); }
        }
        return full;
    }

    /// <summary>
    /// Runs the walk on a background thread, so a call blocked in native code cannot keep the
    /// helper past its budget or keep the process alive. Example wait: with 300 ms elapsed, 12000 −
    /// 300 − 100 = 11600 ms; Math.Max keeps it at least 1.
    /// </summary>
    private static int CheckFilesBounded(string raw)
    {
        int result = 6;
        Exception failure = null;
        Thread worker = new Thread(() =>
        {
            try { result = CheckFiles(ValidateRoot(raw)); }
            catch (Exception exception) { failure = exception; }
        });
        worker.IsBackground = true;
        worker.Start();
        int wait = Math.Max(1, TotalMilliseconds - (int)Clock.ElapsedMilliseconds - 100);
        if (!worker.Join(wait))
        {
            // A lock was already found but the owner lookup did not finish, so the result is still
            // reported as blocked (code 7) rather than a timeout.
            if (FileLockDetected)
                throw new Failure(7, "FILE_CHECK_BLOCKED: 已发现占用；锁持有者查询达到时限，未关闭任何进程或窗口。");
            throw new Failure(5, "FILE_CHECK_TIMEOUT: 文件检查超过 12 秒，未完成检查。");
        }
        // A Failure from the worker keeps its own exit code; other exceptions reach Main's generic
        // handler and return code 6.
        if (failure != null) throw failure;
        return result;
    }

    private static void CheckFileDeadline()
    {
        if (Clock.ElapsedMilliseconds >= FileCheckMilliseconds)
            throw new Failure(5, "FILE_CHECK_TIMEOUT: 文件检查达到时限，未完成检查。");
    }

    /// <summary>
    /// Holds a guard handle on each ancestor of the root, from just below the drive root down to
    /// the root's parent, until the walk ends. Those directories cannot be deleted or renamed
    /// meanwhile, because the guard does not share delete access.
    /// </summary>
    private static int CheckFiles(string root)
    {
        List<SafeFileHandle> directories = new List<SafeFileHandle>();
        int checkedEntries = 0;
        int visitedEntries = 0;
        try
        {
            string current = root.Substring(0, 3);
            string[] parts = root.Substring(3).Split('\\');
            // Example: "C:\a\b" splits into two parts; more than 128 parts is rejected up front.
            if (parts.Length > MaxDirectoryDepth) throw new Failure(2, "INVALID_ROOT: 安装目录层数超过上限。");
            // The last part is the root itself, which CheckFileEntry opens and then guards during
            // its own recursion.
            for (int index = 0; index < parts.Length - 1; index++)
            {
                CheckFileDeadline();
                current = Path.Combine(current, parts[index]);
                SafeFileHandle directory = OpenDirectoryGuard(root, current);
                // A missing ancestor means nothing is installed yet, which counts as success.
                if (directory == null) { Console.WriteLine("NO_EXISTING_FILES checked=0"); return 0; }
                directories.Add(directory);
            }
            CheckFileEntry(root, root, 0, ref checkedEntries, ref visitedEntries);
            // checked is 0 only when the root itself was missing.
            Console.WriteLine(checkedEntries == 0 ? "NO_EXISTING_FILES checked=0" : "FILES_OK checked=" + checkedEntries);
            return 0;
        }
        finally
        {
            foreach (SafeFileHandle directory in directories) directory.Dispose();
        }
    }

    private static string RelativeFilePath(string root, string path)
    {
        // Root "C:\A\UT" and path "C:\A\UT\bin\x.dll" give "bin\x.dll". The root itself, or any
        // shorter ancestor path, gives ".".
        return path.Length > root.Length ? path.Substring(root.Length + 1) : ".";
    }

    private static Failure FileCheckFailure(string path, string relative, int error)
    {
        // Errors 32 and 33 are the sharing and lock violations. The helper marks the flag first,
        // so a timed-out join still reports code 7, then tries to name the holders. The Failure is
        // returned, not thrown, so callers throw it.
        if (error == 32 || error == 33)
        {
            FileLockDetected = true;
            Console.Error.WriteLine("FILE_LOCKED relative=\"" + relative + "\" Win32=" + error);
            try { ReportLockOwners(path, relative); }
            catch (Exception exception) { Console.Error.WriteLine("LOCK_OWNER_UNAVAILABLE: " + exception.GetType().Name + ": " + exception.Message); }
            return new Failure(7, "FILE_CHECK_BLOCKED: 现有安装文件被占用，未关闭任何进程或窗口。");
        }
        return NativeFailure("检查安装文件 relative=\"" + relative + "\"", error);
    }

    private static SafeFileHandle OpenDirectoryGuard(string root, string path)
    {
        // Requests only attribute-read access, sharing read and write but not delete. It returns
        // null when the path is missing (error 2 or 3), and the caller owns any handle returned.
        SafeFileHandle handle = CreateFile(path, 0x00000080, 3, IntPtr.Zero, OpenExisting, OpenReparsePoint | BackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            if (error == 2 || error == 3) return null;
            throw FileCheckFailure(path, RelativeFilePath(root, path), error);
        }
        try
        {
            FileInformation information;
            if (!GetFileInformationByHandle(handle, out information))
                throw FileCheckFailure(path, RelativeFilePath(root, path), Marshal.GetLastWin32Error());
            // A guard must be a real directory: a reparse point or a missing directory flag fails
            // the whole check rather than being walked through.
            if ((information.Attributes & FileAttributes.ReparsePoint) != 0 || (information.Attributes & FileAttributes.Directory) == 0)
                throw new Failure(2, "INVALID_ROOT: 文件检查不接受重解析点或非目录。");
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    private static void CheckFileEntry(string root, string path, int depth, ref int checkedEntries, ref int visitedEntries)
    {
        CheckFileDeadline();
        // visitedEntries also counts entries that have vanished; checkedEntries counts only
        // entries actually opened.
        if (depth > MaxDirectoryDepth || ++visitedEntries > MaxFileEntries)
            throw new Failure(5, "FILE_CHECK_LIMIT: 文件检查达到目录层数或条目上限，未完成检查。");
        string relative = RelativeFilePath(root, path);
        bool directory;
        // DELETE access with full sharing succeeds only when no open handle denies delete sharing,
        // which is how files held by a running app are detected.
        using (SafeFileHandle entry = CreateFile(path, DeleteAccess, ShareReadWriteDelete, IntPtr.Zero, OpenExisting, OpenReparsePoint | BackupSemantics, IntPtr.Zero))
        {
            if (entry.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                // An entry that disappeared between enumeration and open is skipped.
                if (error == 2 || error == 3) return;
                throw FileCheckFailure(path, relative, error);
            }
            FileInformation information;
            if (!GetFileInformationByHandle(entry, out information))
                throw FileCheckFailure(path, relative, Marshal.GetLastWin32Error());
            // Reparse points anywhere in the tree abort the check instead of being followed.
            if ((information.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new Failure(2, "INVALID_ROOT: 文件检查拒绝重解析点 relative=\"" + relative + "\"。");
            directory = (information.Attributes & FileAttributes.Directory) != 0;
            ++checkedEntries;
        }
        // The DELETE handle is closed before descending, so during recursion only one guard per
        // directory level stays open.
        if (!directory) return;
        using (SafeFileHandle guard = OpenDirectoryGuard(root, path))
        {
            // The directory vanished between the two opens.
            if (guard == null) return;
            try
            {
                foreach (string child in Directory.EnumerateFileSystemEntries(path))
                    CheckFileEntry(root, child, depth + 1, ref checkedEntries, ref visitedEntries);
            }
            catch (FileNotFoundException) {}
            catch (DirectoryNotFoundException) {}
            catch (UnauthorizedAccessException) { throw NativeFailure("枚举安装文件 relative=\"" + relative + "\"", 5); }
            catch (IOException exception) { throw FileCheckFailure(path, relative, Marshal.GetHRForException(exception) & 0xffff); }
        }
    }

    private static void ReportLockOwners(string path, string relative)
    {
        CheckFileDeadline();
        uint session;
        // Restart Manager needs a session key buffer of 32 characters plus a terminator.
        int result = RmStartSession(out session, 0, new StringBuilder(32 + 1));
        if (result != 0)
        {
            Console.Error.WriteLine("LOCK_OWNER_UNAVAILABLE Win32=" + result);
            return;
        }
        try
        {
            result = RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null);
            if (result != 0)
            {
                Console.Error.WriteLine("LOCK_OWNER_UNAVAILABLE Win32=" + result);
                return;
            }
            uint needed;
            uint count = 0;
            uint reasons;
            // The first call with no array and count 0 returns only the needed size. Error 234
            // (more data) starts the loop, which retries at most twice because the holder list can
            // grow between calls.
            result = RmGetList(session, out needed, ref count, null, out reasons);
            for (int attempt = 0; result == 234 && attempt < 2; attempt++)
            {
                CheckFileDeadline();
                // More than 256 holders is not listed at all.
                if (needed > 256)
                {
                    Console.Error.WriteLine("LOCK_OWNER_UNAVAILABLE: 超过锁持有者上限。");
                    return;
                }
                RestartManagerProcess[] processes = new RestartManagerProcess[needed];
                count = needed;
                result = RmGetList(session, out needed, ref count, processes, out reasons);
                if (result == 0)
                {
                    for (int index = 0; index < count; index++)
                        Console.Error.WriteLine("LOCK_OWNER relative=\"" + relative + "\" pid=" + processes[index].Process.Id + " app=\"" + processes[index].Name + "\" service=\"" + processes[index].Service + "\" session=" + processes[index].Session);
                    // Success with zero holders means the lock was released after it was seen.
                    if (count == 0) Console.Error.WriteLine("LOCK_OWNER_UNAVAILABLE: 锁已释放或未报告持有者。");
                    return;
                }
            }
            // Reached on any other error, or when the list was still growing after two retries.
            Console.Error.WriteLine("LOCK_OWNER_UNAVAILABLE Win32=" + result);
        }
        finally
        {
            // The session is ended on every path; a failure here is only reported.
            int ended = RmEndSession(session);
            if (ended != 0) Console.Error.WriteLine("LOCK_OWNER_SESSION_END_FAILED Win32=" + ended);
        }
    }

    private static Snapshot ReadSnapshot(string filename)
    {
        CheckDeadline();
        Snapshot snapshot = new Snapshot();
        // Flag 2 requests a process-only snapshot.
        using (SafeSnapshotHandle handle = CreateToolhelp32Snapshot(0x00000002, 0))
        {
            if (handle.IsInvalid) throw NativeFailure("枚举进程", Marshal.GetLastWin32Error());
            ProcessEntry entry = new ProcessEntry();
            entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry));
            bool found = Process32First(handle, ref entry);
            while (found)
            {
                CheckDeadline();
                // Every process is recorded as a possible ancestor, not only the candidates.
                snapshot.Parents[entry.Id] = entry.ParentId;
                // Matching is on the exe file name, case-insensitive; Collect later checks the
                // full path.
                if (string.Equals(entry.Name, filename, StringComparison.OrdinalIgnoreCase)) snapshot.Candidates.Add(entry.Id);
                found = Process32Next(handle, ref entry);
            }
            int error = Marshal.GetLastWin32Error();
            // Process32Next ends the loop by failing, and only error 18 (no more entries) counts
            // as a normal end.
            if (error != 18) throw NativeFailure("枚举进程", error);
        }
        return snapshot;
    }

    private static HashSet<uint> ProtectedProcesses(Snapshot snapshot)
    {
        HashSet<uint> protectedIds = new HashSet<uint>();
        uint id = GetCurrentProcessId();
        // Follows parent links from the helper. The loop stops at pid 0, at a parent missing from
        // the snapshot, or when Add returns false on a repeated pid, which prevents cycles.
        // Example: helper 500 → 400 → 300, with 300's parent absent, gives {500, 400, 300}.
        while (id != 0 && protectedIds.Add(id))
        {
            uint parent;
            if (!snapshot.Parents.TryGetValue(id, out parent)) break;
            id = parent;
        }
        return protectedIds;
    }

    private static void Collect(Snapshot snapshot, string expected, Identity caller, HashSet<uint> protectedIds, List<Target> targets)
    {
        foreach (uint id in snapshot.Candidates)
        {
            CheckDeadline();
            using (SafeProcessHandle probe = OpenProcess(Query | Synchronize, false, id))
            {
                if (probe.IsInvalid)
                {
                    int code = Marshal.GetLastWin32Error();
                    // Error 87 here means the process is gone since the snapshot, so it is
                    // skipped.
                    if (code == 87) continue;
                    throw NativeFailure("查询候选进程 " + id, code);
                }
                if (!Alive(probe)) continue;
                string path = ImagePath(probe);
                // Same-named executables from other folders are ignored here.
                if (!string.Equals(path, expected, StringComparison.OrdinalIgnoreCase)) continue;
                // The protection check comes after the path match, so unrelated ancestors never
                // matter.
                if (protectedIds.Contains(id)) throw new Failure(4, "PROTECTED_PROCESS: 安装器、辅助程序及其祖先进程不能作为关闭目标。");
                Identity identity = ReadIdentity(probe);
                CheckOwner(identity, caller);
                // Terminate rights are requested only after the owner check. A second handle is
                // opened, so Verify below confirms through creation time, path and owner that it
                // refers to the same process as the probe.
                SafeProcessHandle rights = OpenProcess(Query | Synchronize | Terminate, false, id);
                if (rights.IsInvalid)
                {
                    int code = Marshal.GetLastWin32Error();
                    rights.Dispose();
                    // Denial caused by the process exiting in between is treated as a skip.
                    if (!Alive(probe)) continue;
                    throw NativeFailure("获取目标进程终止权限 " + id, code);
                }
                Target target = new Target { Id = id, Handle = rights, Created = identity.Created };
                try
                {
                    if (!Alive(rights))
                    {
                        // The target owns its handle: it is disposed here on skip or error, and
                        // once added to the list Main's finally disposes it.
                        target.Dispose();
                        continue;
                    }
                    Verify(target, expected, caller);
                    targets.Add(target);
                }
                catch
                {
                    target.Dispose();
                    throw;
                }
            }
        }
    }

    private static void CheckOwner(Identity identity, Identity caller)
    {
        // Both the session and the SID must match, so a process of the same user in another
        // session is refused too.
        if (identity.Session != caller.Session || !string.Equals(identity.Sid, caller.Sid, StringComparison.Ordinal))
            throw new Failure(4, "IDENTITY_MISMATCH: 目标属于其他用户或会话；请先在所属会话关闭应用，不会跨用户终止。");
    }

    private static void Verify(Target target, string expected, Identity caller)
    {
        Identity current = ReadIdentity(target.Handle);
        // Creation time comes from the held handle, so a mismatch means this is not the process
        // that was selected.
        if (current.Created != target.Created || !string.Equals(ImagePath(target.Handle), expected, StringComparison.OrdinalIgnoreCase))
            throw new Failure(4, "PROCESS_CHANGED: 目标进程身份变化，已拒绝终止。");
        CheckOwner(current, caller);
    }

    private static string ImagePath(SafeProcessHandle handle)
    {
        // 32768 characters covers long paths; size goes in as the capacity and comes back as the
        // written length. Flag 0 asks for the Win32 path form.
        StringBuilder buffer = new StringBuilder(32768);
        int size = buffer.Capacity;
        if (!QueryFullProcessImageName(handle, 0, buffer, ref size))
            throw NativeFailure("读取进程映像路径", Marshal.GetLastWin32Error());
        return buffer.ToString();
    }

    private static Identity ReadIdentity(SafeProcessHandle handle)
    {
        long created;
        long exited;
        long kernel;
        long user;
        if (!GetProcessTimes(handle, out created, out exited, out kernel, out user))
            throw NativeFailure("读取进程创建时间", Marshal.GetLastWin32Error());
        SafeTokenHandle token;
        // Access 0x0008 is token query, enough to read the user and session.
        if (!OpenProcessToken(handle, 0x0008, out token))
            throw NativeFailure("读取进程身份令牌", Marshal.GetLastWin32Error());
        using (token)
        {
            uint size;
            // This sizing call fails by design and only reports the required length. A size of 0
            // or above 64 KiB is treated as a failure.
            GetTokenInformation(token, 1, IntPtr.Zero, 0, out size);
            if (size == 0 || size > 65536) throw NativeFailure("读取令牌用户长度", Marshal.GetLastWin32Error());
            IntPtr pointer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!GetTokenInformation(token, 1, pointer, size, out size))
                    throw NativeFailure("读取令牌用户", Marshal.GetLastWin32Error());
                // TOKEN_USER starts with a pointer to the SID inside the same buffer, so it is
                // read before the buffer is freed.
                string sid = new SecurityIdentifier(Marshal.ReadIntPtr(pointer)).Value;
                uint session;
                // Information class 12 is the session id, a 4-byte value.
                if (!GetTokenSession(token, 12, out session, 4, out size))
                    throw NativeFailure("读取令牌会话", Marshal.GetLastWin32Error());
                return new Identity { Sid = sid, Session = session, Created = created };
            }
            finally { Marshal.FreeHGlobal(pointer); }
        }
    }

    private static void CloseWindows(List<Target> targets, string expected, Identity caller)
    {
        Dictionary<uint, Target> byId = new Dictionary<uint, Target>();
        foreach (Target target in targets) byId.Add(target.Id, target);
        Failure failure = null;
        // Exceptions must not cross the native callback. The callback stores the failure and
        // returns false, which stops the enumeration.
        EnumWindowsProc callback = delegate(IntPtr window, IntPtr unused)
        {
            try
            {
                CheckDeadline();
                uint id;
                GetWindowThreadProcessId(window, out id);
                Target target;
                // Only visible windows of live targets are asked to close.
                if (byId.TryGetValue(id, out target) && IsWindowVisible(window) && Alive(target.Handle))
                {
                    Verify(target, expected, caller);
                    // PostMessage queues WM_CLOSE (0x0010) without waiting for the target to
                    // respond.
                    if (!PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero))
                    {
                        int code = Marshal.GetLastWin32Error();
                        // Error 1400 means the window was destroyed meanwhile; it is ignored, as
                        // is any error from a process that has already exited.
                        if (code != 1400 && Alive(target.Handle)) throw NativeFailure("请求目标窗口关闭", code);
                    }
                }
                return true;
            }
            catch (Failure exception) { failure = exception; return false; }
            catch (Exception exception) { failure = new Failure(6, "WINDOW_CHECK_FAILED: " + exception.Message); return false; }
        };
        bool enumerated = EnumWindows(callback, IntPtr.Zero);
        // The stored failure is checked first, because stopping the callback also makes
        // EnumWindows return false.
        if (failure != null) throw failure;
        if (!enumerated) throw NativeFailure("枚举窗口", Marshal.GetLastWin32Error());
    }

    private static bool Alive(SafeProcessHandle handle)
    {
        // A zero-timeout wait polls: signaled means exited, a timeout means still running.
        uint result = WaitForSingleObject(handle, 0);
        if (result == WaitObject) return false;
        if (result == WaitTimeout) return true;
        if (result == WaitFailed) throw NativeFailure("等待进程句柄", Marshal.GetLastWin32Error());
        throw new Failure(6, "WAIT_FAILED: 未知进程等待状态。");
    }

    private static bool AnyAlive(List<Target> targets)
    {
        foreach (Target target in targets) if (Alive(target.Handle)) return true;
        return false;
    }

    private static void Pause() { Thread.Sleep(40); }

    private static void CheckDeadline()
    {
        if (Clock.ElapsedMilliseconds >= TotalMilliseconds)
            throw new Failure(5, "TIMEOUT: 关闭进程超过 12 秒，请手动关闭应用后重试。");
    }

    private static Failure NativeFailure(string operation, int error)
    {
        // Errors 5 (access denied) and 1314 (privilege not held) map to code 3; every other error
        // maps to code 6 with the system message text.
        if (error == 5 || error == 1314)
            return new Failure(3, "ELEVATION_REQUIRED: " + operation + "，权限不足，请以管理员身份重新运行安装器。Win32=" + error);
        return new Failure(6, "WIN32_FAILED: " + operation + "; Win32=" + error + "; " + new Win32Exception(error).Message);
    }
}
