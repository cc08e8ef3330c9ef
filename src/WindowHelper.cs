/*
 * Starts an editor process and tries to raise its window, returning whether a lasting process was
 * started.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SEA.App
{
    public static class WindowHelper
    {
        private const int LauncherExitMilliseconds = 1000;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static bool StartProcessInForeground(Process process)
        {
            var isMono = NativeLibraryLoader.IsMono();
            if (isMono)
            {
                //Mono has no shell file associations: the desktop's opener starts the document's editor
                process.StartInfo.Arguments = "\"" + process.StartInfo.FileName + "\"";
                process.StartInfo.FileName = "xdg-open";
            }

            // Shell execute on Windows lets FileName be a document opened by its associated
            // program; under Mono, xdg-open is started directly.
            process.StartInfo.UseShellExecute = !isMono;
            // False when no new process started, or when it exited within a second, as a launcher
            // does once it has handed the document on.
            if (!process.Start() || process.WaitForExit(LauncherExitMilliseconds))
                return false;

            if (!isMono)
            {
                // Waits up to a second for the window to accept input. SetForegroundWindow's
                // result is ignored, so a window that cannot be raised still gives true.
                process.WaitForInputIdle(LauncherExitMilliseconds);
                SetForegroundWindow(process.MainWindowHandle);
            }

            return true;
        }
    }
}
