/*
 * Finds the SID of the user signed in to this process's Windows session, collects a process
 * together with every process below it, and brings those processes' visible windows forward.
 * SessionUserSid reads the session's user and domain names through WTS and translates them into a
 * SID. To find windows, Descendants takes one process snapshot and returns a list of ids, Windows
 * keeps the visible top-level windows owned by any id in that list, and ShowWindows raises each
 * one. Nothing is shared between calls, so each call reflects only the moment it runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RenbeRix {
    // Win32 calls: the user of this process's Windows session, and the visible
    // windows of the worker's process tree (the vendors' installers and the engine's dialog).
    internal static class Native {
        /// <summary>
        /// The first two are WTS_INFO_CLASS values for the user and domain names, the third is
        /// TH32CS_SNAPPROCESS and the last is SW_RESTORE.
        /// </summary>
        private const int WTSUserName = 5, WTSDomainName = 7, SnapProcess = 2, RestoreCommand = 9;
        /// <summary>
        /// Mirrors the PROCESSENTRY32W layout, with IntPtr standing for the pointer-sized heap id
        /// so the size matches in both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry {
            public int Size, Usage, ProcessId;
            public IntPtr DefaultHeapId;
            public int ModuleId, Threads, ParentProcessId, PriorityClassBase, Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
        }
        private delegate bool WindowCallback(IntPtr window, IntPtr parameter);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(int flags, int processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool EnumWindows(WindowCallback callback, IntPtr parameter);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(IntPtr window, out int processId);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>
        /// Returns null when the query fails; otherwise it copies the buffer into a managed string
        /// and frees the native memory in finally, even if the copy throws.
        /// </summary>
        private static string SessionText(int session, int infoClass) {
            IntPtr buffer;
            int bytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out buffer, out bytes)) return null;
            try { return Marshal.PtrToStringUni(buffer); } finally { WTSFreeMemory(buffer); }
        }
        // The SID of the user logged on to this process's session; null when it can't be read.
        internal static string SessionUserSid() {
            // Any failure returns null, including a name that Translate cannot map to an account.
            try {
                int session = Process.GetCurrentProcess().SessionId;
                string user = SessionText(session, WTSUserName), domain = SessionText(session, WTSDomainName);
                if (string.IsNullOrEmpty(user)) return null;
                // With an empty domain the bare user name is looked up; domain "PC" and user
                // "USER" become "PC\USER".
                var account = new NTAccount(string.IsNullOrEmpty(domain) ? user : domain + "\\" + user);
                return ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
            } catch { return null; }
        }
        // The process itself and every process below it, from one snapshot of parent ids.
        internal static List<int> Descendants(int processId) {
            var parents = new List<KeyValuePair<int, int>>();
            IntPtr snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
            // A return of -1 is INVALID_HANDLE_VALUE, and Win32Exception picks up the last error
            // set by that call.
            if (snapshot == new IntPtr(-1)) throw new Win32Exception();
            try {
                // Process32First fails unless Size holds the struct's marshalled size.
                var entry = new ProcessEntry { Size = Marshal.SizeOf(typeof(ProcessEntry)) };
                for (bool more = Process32First(snapshot, ref entry); more; more = Process32Next(snapshot, ref entry))
                    parents.Add(new KeyValuePair<int, int>(entry.ProcessId, entry.ParentProcessId));
            } finally { CloseHandle(snapshot); }
            // The list grows while it is walked, so children added at the end are searched in
            // turn. With 100→200 and 200→300 the result is [100, 200, 300]. The Contains check
            // stops duplicates and cycles through reused ids, and the root is kept even if it has
            // already exited.
            var tree = new List<int> { processId };
            for (int index = 0; index < tree.Count; index++)
                foreach (var pair in parents)
                    if (pair.Value == tree[index] && !tree.Contains(pair.Key)) tree.Add(pair.Key);
            return tree;
        }
        internal static List<IntPtr> Windows(List<int> processes) {
            var found = new List<IntPtr>();
            // The callback returns true to keep the enumeration going. It runs only during
            // EnumWindows, so the delegate stays alive for as long as it is used.
            EnumWindows(delegate (IntPtr window, IntPtr parameter) {
                int owner;
                GetWindowThreadProcessId(window, out owner);
                if (IsWindowVisible(window) && processes.Contains(owner)) found.Add(window);
                return true;
            }, IntPtr.Zero);
            return found;
        }
        internal static void Show(IntPtr window) {
            // A minimized window is restored first, because bringing it to the foreground alone
            // would leave it minimized.
            if (IsIconic(window)) ShowWindow(window, RestoreCommand);
            SetForegroundWindow(window);
        }
        internal static void ShowWindows(List<int> processes, bool restore) {
            foreach (IntPtr window in Windows(processes)) {
                // Without restore, minimized windows stay minimized and only receive the
                // foreground request.
                if (restore) Show(window); else SetForegroundWindow(window);
            }
        }
    }
}
