using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace EnderalCoopLauncher
{
    public partial class App : Application
    {
        private static Mutex _instanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool first;

            // The static field keeps the mutex, and so its ownership, alive for the whole process.
            // "Local\" scopes it to the user's session, and first is true only when this call
            // created it.
            _instanceMutex = new Mutex(true, @"Local\EnderalCoopLauncher", out first);

            //  A launch with --reopen waits briefly for the previous launcher
            //  to release the mutex instead of giving up at once.
            if (!first &&
                Array.IndexOf(Environment.GetCommandLineArgs(), "--reopen") >= 0)
            {
                // An abandoned mutex means the previous launcher exited without releasing it. The
                // wait still grants ownership, so this launch goes on as the first.
                try { first = _instanceMutex.WaitOne(TimeSpan.FromSeconds(10)); }
                catch (AbandonedMutexException) { first = true; }
            }

            if (!first)
            {
                FocusOther();
                Shutdown();
                return;
            }
            base.OnStartup(e);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr a_window);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr a_window, int a_show);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr a_window);

        //  The live launcher's window is found by its process name and
        //  raised, so a second launch means "take me to the launcher".
        private static void FocusOther()
        {
            Process self = Process.GetCurrentProcess();
            foreach (Process process in
                     Process.GetProcessesByName(self.ProcessName))
            {
                // Skips this process and any instance with no main window yet. Only the first
                // match found is raised.
                if (process.Id == self.Id || process.MainWindowHandle == IntPtr.Zero)
                    continue;

                //  SW_RESTORE while minimized, then raise it.
                if (IsIconic(process.MainWindowHandle))
                    ShowWindow(process.MainWindowHandle, 9);
                SetForegroundWindow(process.MainWindowHandle);
                return;
            }
        }
    }
}
