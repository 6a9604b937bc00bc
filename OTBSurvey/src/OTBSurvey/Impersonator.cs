/*
 * Lets the LocalSystem service act as the user logged on at the physical console. Impersonator
 * gets that user's token through the WTS API and runs an action under it in this process.
 * ImpersonationHelper uses the same token to start a separate process on the user's desktop, with
 * the user's environment, and waits for its exit code. Both fall back to the service's own context
 * when no token can be had. Both close every handle they obtain, the token included.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using log4net;

namespace OTBSurvey
{
    /// <summary>
    /// The service runs as LocalSystem and acts as the user of the active console session. Where no
    /// such user's token can be had, the service acts in its own context.
    /// </summary>
    internal static class Impersonator
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The console user's token, or IntPtr.Zero when there is none to be had.
        /// </summary>
        internal static IntPtr ConsoleUserToken()
        {
            // The catch turns a failing P/Invoke, such as a DLL that cannot be loaded, into
            // IntPtr.Zero like any other missing token.
            try
            {
                IntPtr token;
                // WTSQueryUserToken fails when no user is logged on at the console or the caller
                // lacks the privilege LocalSystem holds; the caller owns a returned token and must
                // close it.
                return WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token) ? token : IntPtr.Zero;
            }
            catch (Exception ex)
            {
                Log.DebugFormat("No console user token: {0}", ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs the action as the console user; returns whether it ran to its end.
        /// </summary>
        public static bool RunImpersonated(Action action, string description)
        {
            IntPtr token = ConsoleUserToken();
            try
            {
                if (token == IntPtr.Zero)
                {
                    Log.DebugFormat("{0} in the service's own context.", description);
                    action();
                }
                else
                {
                    // Disposing the impersonation context returns to the service's identity before
                    // the finally block closes the token.
                    using (WindowsIdentity.Impersonate(token))
                        action();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the action, in either context, is logged and turned into
                // false; it never reaches the caller.
                Log.Error(description + " failed.", ex);
                return false;
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }

    internal static class ImpersonationHelper
    {
        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint Infinite = 0xFFFFFFFF;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll")]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll")]
        private static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);

        /// <summary>
        /// Starts the program in the console user's session with that user's environment, waits for
        /// it and gives its exit code; without a console user, starts it from the service itself.
        /// </summary>
        public static bool InstallInteractively(ProcessStartInfo startInfo, out int exitCode)
        {
            // 1 stays the result when CreateProcessAsUser fails, since exitCode is overwritten
            // only after a process has run.
            exitCode = 1;
            IntPtr token = Impersonator.ConsoleUserToken();
            if (token == IntPtr.Zero)
            {
                // This path changes the caller's startInfo, and unlike the path below, an
                // exception from Process.Start or the wait reaches the caller.
                startInfo.UseShellExecute = false;
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                return true;
            }

            IntPtr environment = IntPtr.Zero;
            try
            {
                // With inherit false, the block holds the user's own variables and none of the
                // service's.
                CreateEnvironmentBlock(out environment, token, false);
                // cb must carry the structure's size, and the desktop winsta0\default is the
                // interactive one, so any window the process opens appears to the user.
                var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), lpDesktop = @"winsta0\default" };
                ProcessInformation process;
                // The file name is quoted so that a path with spaces stays one argument;
                // CreateUnicodeEnvironment tells Windows the block is Unicode, which is what
                // CreateEnvironmentBlock makes.
                if (!CreateProcessAsUser(token, null, string.Format("\"{0}\" {1}", startInfo.FileName, startInfo.Arguments), IntPtr.Zero, IntPtr.Zero,
                    false, CreateUnicodeEnvironment, environment, startInfo.WorkingDirectory, ref startup, out process))
                {
                    Log.ErrorFormat("CreateProcessAsUser failed with error {0}.", Marshal.GetLastWin32Error());
                    return false;
                }
                // Waits with no time limit until the process ends, so a program that never exits
                // blocks the caller for good.
                WaitForSingleObject(process.hProcess, Infinite);
                GetExitCodeProcess(process.hProcess, out exitCode);
                // Both handles of the new process are the caller's to close; the token and the
                // environment block are freed in finally on every path.
                Impersonator.CloseHandle(process.hThread);
                Impersonator.CloseHandle(process.hProcess);
                return true;
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                Impersonator.CloseHandle(token);
            }
        }
    }
}
