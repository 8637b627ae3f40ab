/*
 * Finds and launches the AACommServer process, then confirms it is up by opening a TCP connection
 * to the socket address and OS-specific port taken from CommCommons. StartAACommServer first
 * checks for a running server. It then uses the given path, or searches the current directory and
 * finally the registry, and hands the chosen file to RunProcess. RunProcess starts the file,
 * waits, and then calls TrySocketConnection with growing timeouts until one attempt succeeds.
 * Failures are reported as ConnectResult values rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Helper class for AACommServer start-up functionality
    /// </summary>
    static class AACommServerHelper
    {
        /// <summary>
        /// Check if AACommServer is already running
        /// </summary>
        /// <returns></returns>
        internal static bool IsAACommServerRunning() {
            // A single connection attempt with a 100 ms timeout, so a server that is slow to
            // accept reads as not running.
            return TrySocketConnection(100) == ConnectResult.Success;
        }


        /// <summary>
        /// Start the AACommServer
        /// </summary>
        /// <param name="aaCommServerFile">Complete path to AACommServer</param>
        /// <returns></returns>
        internal static ConnectResult StartAACommServer(string aaCommServerFile)
        {
            // The check comes first so that an already running server is not started a second
            // time, even when a path is supplied.
            if (IsAACommServerRunning()) {
                return ConnectResult.Success;
            }
            // An explicit path skips both the OS check and the directory and registry search, so
            // it also works outside Windows.
            if (!string.IsNullOrEmpty(aaCommServerFile)) {
                return RunProcess(aaCommServerFile);
            }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                return ConnectResult.AACS_ResolveWrongOS;
            }
            try {
                string currDir = Directory.GetCurrentDirectory();

                // First try to find AACommServer in the current directory
                aaCommServerFile = Path.Combine(currDir, "AACommServer.exe");
                if (!File.Exists(aaCommServerFile)) {
                    aaCommServerFile = Path.Combine(currDir, "AACommServerNetConsole.exe");
                }
                if (!File.Exists(aaCommServerFile)) {
                    aaCommServerFile = Path.Combine(currDir, "AACommServerNetAvalonia.exe");
                }
                if (!File.Exists(aaCommServerFile)) {
                    aaCommServerFile = Path.Combine(currDir, "AACommServerNetConsole.dll");
                }
                if (!File.Exists(aaCommServerFile)) {
                    aaCommServerFile = Path.Combine(currDir, "AACommServerNetAvalonia.dll");
                }
                // If not found, resolve from Registry
                if (!File.Exists(aaCommServerFile)) {
                    // The out value replaces the last candidate only after a successful lookup; on
                    // failure the lookup's own code is returned.
                    ConnectResult locateRes = LocateAACommServer(out aaCommServerFile);
                    if (locateRes != ConnectResult.Success) {
                        return locateRes;
                    }
                }
                return RunProcess(aaCommServerFile);
            }
            catch {
                return ConnectResult.AACS_ProcessStartException;
            }
        }

        /// <summary>
        /// Locate AACommServer in registry
        /// </summary>
        /// <param name="aacsName"></param>
        /// <returns></returns>
        private static ConnectResult LocateAACommServer(out string aacsName)
        {
            aacsName = "AACommServer.exe";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\PCSuite")) {
                if (key == null) {
                    return ConnectResult.AACS_ResolvePCSuiteDirMissing;
                }
                // The InstallPath value is joined with the file name set above; aacsName keeps
                // just the bare name when the key is missing.
                aacsName = Path.Combine(key.GetValue("InstallPath").ToString(), aacsName);
            }
            // Finding the key is not enough: the resolved file must also exist on disk for
            // Success.
            if (!File.Exists(aacsName)) {
                return ConnectResult.AACS_ResolveFileMissing;
            }
            return ConnectResult.Success;
        }



        /// <summary>
        /// Create and run AACommServer process
        /// </summary>
        /// <param name="aaCommServerFile">Complete pathname to AACommServer</param>
        /// <returns></returns>
        private static ConnectResult RunProcess(string aaCommServerFile) {
            try {
                if (!File.Exists(aaCommServerFile)) {
                    return ConnectResult.AACS_FileMissing;
                }

                // Non-Windows hosts are treated as the Mono case, which hides the dotnet console
                // window and doubles the initial wait below.
                bool isMono = Environment.OSVersion.Platform != PlatformID.Win32NT;
                ProcessStartInfo prcInfo;

                // The extension test ignores case. A .exe is started directly; anything else is
                // passed as a quoted argument to the dotnet host, with the file's folder as the
                // working directory.
                if (aaCommServerFile.ToLower().EndsWith(".exe")) {
                    prcInfo = new ProcessStartInfo {
                        FileName = aaCommServerFile
                    };
                }
                else {
                    prcInfo = new ProcessStartInfo {
                        FileName = "dotnet",
                        Arguments = "\"" + aaCommServerFile + "\"",
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(aaCommServerFile),
                        CreateNoWindow = isMono
                    };
                }
                Process prc = new Process();
                prc.StartInfo = prcInfo;
                // Disposing the Process object only releases its handle; the started server keeps
                // running.
                using (prc) {
                    if (!prc.Start()) {
                        return ConnectResult.AACS_ProcessStartFail;
                    }
                }
                // Gives the new process time to open its listening socket before the first probe.
                System.Threading.Thread.Sleep(isMono ? 1000 : 500);

                // Each entry is the timeout of one connection attempt. With no answer at all, the
                // loop waits about 12.1 s (100+500+1500+3000+7000 ms) after the initial sleep,
                // while a refused connection can end an attempt early.
                int[] delays = new int[] { 100, 500, 1500, 3000, 7000 };
                foreach (int delayMs in delays) {
                    ConnectResult res = TrySocketConnection(delayMs);
                    if (res == ConnectResult.Success) {
                        return ConnectResult.Success;
                    }
                }
                return ConnectResult.AACS_SocketConnectFail;
            }
            catch {
                return ConnectResult.AACS_ProcessStartException;
            }
        }

        /// <summary>
        /// Try simple socket connection(+ disconnect)
        /// </summary>
        /// <returns></returns>
        private static ConnectResult TrySocketConnection(int timeoutMs)
        {
            try {
                // The socket is disposed on every path, so a successful probe connects and then
                // closes again at once.
                using (Socket con = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                    // WaitOne returns false when the connect did not complete within timeoutMs.
                    // Completion alone is not success, so Connected is checked next.
                    if (!con.BeginConnect(CommCommons.SocketIP, CommCommons.GetOS_SpecificSocketPort(), null, null).AsyncWaitHandle.WaitOne(timeoutMs, true)) {
                        return ConnectResult.AACS_SocketConnectTimeout;
                    }
                    return con.Connected ? ConnectResult.Success : ConnectResult.AACS_SocketConnectFail;
                }
            }
            catch {
                return ConnectResult.AACS_SocketConnectException;
            }
        }
    }
}
