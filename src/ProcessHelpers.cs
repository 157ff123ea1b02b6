/*
 * Windows process helpers built on the platform API through P/Invoke. ResetPriority lifts the
 * current process out of idle or below-normal priority. RunRestricted and RunAsUser start a
 * program with a token derived from a SAFER level or from a duplicate of the current user's token.
 * Both close the native handles they create and do not wait for the child. WrapProcesses and
 * GetUserProcesses keep only processes whose owner matches the current domain and user.
 */
using System;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;
using System.Diagnostics;
using System.Collections.Generic;
public static partial class ProcessHelpers
{
    public static void ResetPriority()
    {
        var process = Process.GetCurrentProcess();
        var priority = process.PriorityClass;
        // Only Idle and BelowNormal are raised, and they are raised to Normal; any higher class is
        // left as it is. A failure to change the class is logged and not rethrown.
        if ((priority == ProcessPriorityClass.Idle || priority == ProcessPriorityClass.BelowNormal))
        {
            try
            {
                var previous = process.PriorityClass;
                process.PriorityClass = ProcessPriorityClass.Normal;
                Logger.Log(StringTable.Get(-302976678) + previous + StringTable.Get(-302976330));
            }
            catch (Exception exception)
            {
                Logger.Log(exception.ToString());
            }
        }
        // This is set outside the try, so an exception here reaches the caller.
        process.PriorityBoostEnabled = true;
    }
    /// <summary>
    /// The nested finally blocks release handles in reverse order of acquisition, the token first
    /// and then the SAFER level. The level is therefore closed even when computing the token or
    /// creating the process throws.
    /// </summary>
    public static void RunRestricted(string path, string arguments, SaferLevel level)
    {
        IntPtr levelHandle = IntPtr.Zero;
        // Each native failure becomes a Win32Exception that carries the last Win32 error; these
        // imports record it because they declare SetLastError.
        if (!SaferApi.SaferCreateLevel(SaferScope.User, level, SaferOpenFlags.Open, out levelHandle, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            IntPtr token = IntPtr.Zero;
            if (!SaferApi.SaferComputeTokenFromLevel(levelHandle, IntPtr.Zero, out token, SaferTokenFlags.None, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var startupInfo = new Win32Process.StartupInfo();
                startupInfo.Size = Marshal.SizeOf(startupInfo);
                startupInfo.Desktop = string.Empty;
                var processInfo = new Win32Process.ProcessInformation();
                // The command line is built from string-table pieces placed around the path, in
                // which each occurrence of one string-table value is replaced by another, and the
                // arguments come last. Null process attributes, a null environment and a null
                // current directory are passed.
                var created = Win32Process.CreateProcessAsUserOut(token, path, StringTable.Get(-302987021) + path.Replace(StringTable.Get(-302987021), StringTable.Get(-302988226)) + StringTable.Get(-302976364) + arguments, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startupInfo, out processInfo);
                if (!created)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Only this process's handles to the child are closed; the child keeps running and
                // nothing waits for it to exit.
                if (processInfo.ProcessHandle != IntPtr.Zero)
                {
                    Win32Process.CloseHandle(processInfo.ProcessHandle);
                }

                if (processInfo.ThreadHandle != IntPtr.Zero)
                {
                    Win32Process.CloseHandle(processInfo.ThreadHandle);
                }
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    Win32Process.CloseHandle(token);
                }
            }
        }
        finally
        {
            SaferApi.SaferCloseLevel(levelHandle);
        }
    }

    /// <summary>
    /// The finally block closes the process, thread and duplicate token handles, each only if
    /// nonzero, so a failure at either step still releases whatever was already obtained. The
    /// program is started with an empty command line.
    /// </summary>
    public static void RunAsUser(string path)
    {
        var currentToken = WindowsIdentity.GetCurrent().Token;
        var duplicateToken = IntPtr.Zero;
        var processInfo = new Win32Process.ProcessInformation();
        try
        {
            var attributes = new Win32Process.SecurityAttributes();
            attributes.Length = Marshal.SizeOf(attributes);
            // The access mask, impersonation level and token type are passed as raw numbers. The
            // same attributes structure is reused below for both the process and the thread
            // attributes.
            var succeeded = Win32Process.DuplicateTokenEx(currentToken, 0x10000000, ref attributes, 1, 1, ref duplicateToken);
            if (!succeeded)
            {
                throw new ApplicationException(StringTable.Get(-302976355));
            }

            var startupInfo = new Win32Process.StartupInfo();
            startupInfo.Size = Marshal.SizeOf(startupInfo);
            startupInfo.Desktop = string.Empty;
            succeeded = Win32Process.CreateProcessAsUser(duplicateToken, path, string.Empty, ref attributes, ref attributes, false, 0, IntPtr.Zero, null, ref startupInfo, ref processInfo);
            if (!succeeded)
            {
                // The message includes the last Win32 error code.
                throw new ApplicationException(string.Format(StringTable.Get(-302976269), Marshal.GetLastWin32Error()));
            }
        }
        finally
        {
            if (processInfo.ProcessHandle != IntPtr.Zero)
            {
                Win32Process.CloseHandle(processInfo.ProcessHandle);
            }

            if (processInfo.ThreadHandle != IntPtr.Zero)
            {
                Win32Process.CloseHandle(processInfo.ThreadHandle);
            }

            if (duplicateToken != IntPtr.Zero)
            {
                Win32Process.CloseHandle(duplicateToken);
            }
        }
    }
    /// <summary>
    /// An iterator: nothing runs until enumeration, and each process's owner is looked up when that
    /// process is reached. A null array yields nothing.
    /// </summary>
    public static IEnumerable<Process> WrapProcesses(Process[] processes)
    {
        if (processes == null)
        {
            yield break;
        }

        foreach (var process in processes)
        {
            string owner;
            bool isOwn = false;
            try
            {
                owner = ProcessPath.GetOwner(process);
                isOwn = IsUserExecutable(owner, Environment.UserDomainName, Environment.UserName);
            }
            catch (Exception exception)
            {
                // If the owner lookup throws, the exception is logged and the process is still
                // yielded.
                isOwn = true;
                Logger.Log(exception.ToString());
            }

            if (isOwn)
            {
                yield return process;
            }
        }
    }

    public static bool IsUserExecutable(string owner, string domain, string user)
    {
        // Accepts only an owner that is exactly the domain, a backslash and the user, ignoring
        // case. For domain DOM and user usr, dom\USR passes because its length 7 equals 3 + 3 + 1.
        // DOM\xusr fails the length test even though it starts and ends correctly.
        if (owner.StartsWith(domain, StringComparison.OrdinalIgnoreCase) && owner.EndsWith(user, StringComparison.OrdinalIgnoreCase) && ((owner[domain.Length] == '\\') && ((domain.Length + user.Length + 1) == owner.Length)))
        {
            return true;
        }

        return false;
    }

    public static IEnumerable<Process> GetUserProcesses()
    {
        // The process list is taken when this is called, while the owner filter runs only as the
        // result is enumerated.
        return WrapProcesses(Process.GetProcessesByName(StringTable.Get(-302976296)));
    }

    /// <summary>
    /// Managed mirrors of native process-creation structures and imports. Sequential layout makes
    /// the fields marshal in declaration order.
    /// </summary>
    public sealed class Win32Process
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct StartupInfo
        {
            /// <summary>
            /// Must hold Marshal.SizeOf of the struct before the call, as both callers set it.
            /// </summary>
            public int Size;
            public string Reserved;
            public string Desktop;
            public string Title;
            public int X;
            public int Y;
            public int XSize;
            public int YSize;
            public int XCountChars;
            public int YCountChars;
            public int FillAttribute;
            public int Flags;
            public short ShowWindow;
            public short Reserved2Size;
            public IntPtr Reserved2;
            public IntPtr StdInput;
            public IntPtr StdOutput;
            public IntPtr StdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            /// <summary>
            /// Handles opened by process creation; the callers close them once the call returns.
            /// </summary>
            public IntPtr ProcessHandle;
            public IntPtr ThreadHandle;
            public int ProcessId;
            public int ThreadId;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityAttributes
        {
            public int Length;
            public IntPtr SecurityDescriptor;
            public bool InheritHandle;
        }
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Both imports bind the same native entry. With CharSet.Ansi, the marshaler resolves it to
        /// the ANSI variant and converts string arguments to ANSI. This import takes the attribute
        /// structures by ref, while the Out variant below accepts IntPtr.Zero for them and returns
        /// the process information through out.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, String lpApplicationName, String lpCommandLine, ref SecurityAttributes lpProcessAttributes, ref SecurityAttributes lpThreadAttributes, bool bInheritHandle, Int32 dwCreationFlags, IntPtr lpEnvironment, String lpCurrentDirectory, ref StartupInfo lpStartupInfo, ref ProcessInformation lpProcessInformation);
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CreateProcessAsUserOut(IntPtr hToken, String lpApplicationName, String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandle, Int32 dwCreationFlags, IntPtr lpEnvironment, String lpCurrentDirectory, ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);
        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx")]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, int dwDesiredAccess, ref SecurityAttributes lpThreadAttributes, int ImpersonationLevel, int dwTokenType, ref IntPtr phNewToken);
    }
    /// <summary>
    /// Imports for creating a SAFER level, deriving a token from it and closing it; RunRestricted
    /// calls them in that order.
    /// </summary>
    public sealed class SaferApi
    {
        [DllImport("advapi32", EntryPoint = "SaferCreateLevel", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SaferCreateLevel(SaferScope dwScopeId, SaferLevel dwLevelId, SaferOpenFlags OpenFlags, out System.IntPtr pLevelHandle, System.IntPtr lpReserved);
        [DllImport("advapi32", EntryPoint = "SaferComputeTokenFromLevel", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SaferComputeTokenFromLevel(IntPtr LevelHandle, System.IntPtr lpReserved1, out System.IntPtr TokenHandle, SaferTokenFlags OpenFlags, System.IntPtr lpReserved2);
        [DllImport("advapi32", EntryPoint = "SaferCloseLevel", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SaferCloseLevel(IntPtr LevelHandle);
    }
}
