using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace VelmeVex.Utilities
{
    // The keyboard shortcuts of the main windows. The terminal in a tab is another process's window,
    // so WPF sees no key events while it has focus; a low-level keyboard hook catches them instead.
    public class HotKeys : IDisposable, INotifyPropertyChanged
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int VK_F4 = 0x73;

        // Kept in a field so the garbage collector does not free the delegate user32 calls.
        private readonly Win32.LowLevelKeyboardProc hookProc;
        private IntPtr hookId;
        private bool hotKeysDisabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public HotKeys()
        {
            hookProc = HookCallback;
            hookId = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, hookProc, Win32.GetModuleHandle(null), 0);
            if (hookId == IntPtr.Zero)
            {
                log.Error($"Installing the keyboard hook failed, error {Marshal.GetLastWin32Error()}");
            }
        }

        public bool HotKeysDisabled
        {
            get => hotKeysDisabled;
            set
            {
                if (hotKeysDisabled != value)
                {
                    hotKeysDisabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HotKeysDisabled"));
                }
            }
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && !HotKeysDisabled &&
                (wParam == (IntPtr)Win32.WM_KEYDOWN || wParam == (IntPtr)Win32.WM_SYSKEYDOWN))
            {
                // vkCode is the first field of KBDLLHOOKSTRUCT.
                Action<MainWindow> action = FindAction(Marshal.ReadInt32(lParam));
                MainWindow window = action == null ? null : ForegroundMainWindow();
                if (window != null)
                {
                    window.Dispatcher.BeginInvoke((Action)(() => action(window)));
                    return (IntPtr)1;
                }
            }
            return Win32.CallNextHookEx(hookId, nCode, wParam, lParam);
        }

        // The main window in the foreground, whether it or the terminal embedded in a tab has focus.
        private static MainWindow ForegroundMainWindow()
        {
            IntPtr root = Win32.GetAncestor(Win32.GetForegroundWindow(), Win32.GA_ROOT);
            return root == IntPtr.Zero ? null
                : App.mainWindows.FirstOrDefault(w => !w.IsWindowClosed && w.Handle == root);
        }

        private static Action<MainWindow> FindAction(int vkCode)
        {
            bool ctrl = IsKeyDown(Win32.VK_CONTROL);
            bool alt = IsKeyDown(Win32.VK_MENU);

            if (alt && !ctrl && vkCode == VK_F4)
            {
                return w => w.Close();
            }

            // Ctrl together with Alt is AltGr on many layouts (AltGr+E types the euro sign), so
            // those combinations are left alone.
            if (!ctrl || alt)
            {
                return null;
            }

            switch (vkCode)
            {
                case 'T': return w => w.VmMainWindow.OpenNewOverviewTab.Execute(null);
                case 'N': return w => w.VmMainWindow.CreateNewWindow.Execute(null);
                case 'S': return w => w.VmMainWindow.OpenNewSessionTab.Execute(null);
                case 'E': return w => w.VmMainWindow.OpenSettingsCommand.Execute(null);
                case 'W': return w => w.VmMainWindow.CloseTabCommand.Execute(w.VmMainWindow.SelectedTab);
                default: return null;
            }
        }

        private static bool IsKeyDown(int vKey)
        {
            return (Win32.GetAsyncKeyState(vKey) & 0x8000) != 0;
        }

        public void Dispose()
        {
            if (hookId != IntPtr.Zero)
            {
                Win32.UnhookWindowsHookEx(hookId);
                hookId = IntPtr.Zero;
            }
        }
    }
}
