/*
 * Installs a global low-level keyboard hook that watches for a physical Alt+Escape. While the
 * enabled callback returns true, it calls the pressed callback once per press and swallows the key
 * so other applications never receive it. Injected keystrokes, and every key while the guard is
 * disabled, pass on unchanged. The hook is set up in the constructor and removed in Dispose.
 * Low-level hooks are served through the message loop of the thread that installed them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace PrinoRel
{
    internal sealed class PhysicalEscapeGuard : IDisposable
    {
        private delegate IntPtr HookCallback(int code, IntPtr message, IntPtr data);
        private const int WhKeyboardLl = 13;
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;
        private const uint LlkhfLowerIlInjected = 0x00000002;
        private const uint LlkhfInjected = 0x00000010;
        private const uint LlkhfAltDown = 0x00000020;
        /// <summary>
        /// Mirrors the layout of the native KBDLLHOOKSTRUCT that the hook's data pointer refers to.
        /// </summary>
        private struct KeyboardData
        {
            public uint VirtualKey;
            public uint ScanCode;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }
        private readonly Func<bool> enabled;
        private readonly Action pressed;
        /// <summary>
        /// Holds the delegate passed to native code so the garbage collector cannot collect it
        /// while the hook is installed.
        /// </summary>
        private readonly HookCallback callback;
        private IntPtr hook;
        private bool escapeDown;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(
            int id, HookCallback callback, IntPtr module, uint threadId);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(
            IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string moduleName);
        public PhysicalEscapeGuard(Func<bool> isEnabled, Action onPressed)
        {
            enabled = isEnabled;
            pressed = onPressed;
            callback = OnKeyboard;
            // A thread id of 0 with this module's handle installs a system-wide hook. If
            // installation fails, hook is zero and Dispose skips the unhook.
            hook = SetWindowsHookEx(
                WhKeyboardLl, callback, GetModuleHandle(null), 0);
        }
        private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
        {
            // A negative code must be passed on unprocessed.
            if (code >= 0)
            {
                var keyboard = (KeyboardData)Marshal.PtrToStructure(
                    data, typeof(KeyboardData));
                // Ignore injected events so automation cannot trigger a local prompt.
                var physical = (keyboard.Flags &
                    (LlkhfInjected | LlkhfLowerIlInjected)) == 0;
                var messageId = message.ToInt32();
                var keyDown = messageId == WmKeyDown || messageId == WmSysKeyDown;
                var keyUp = messageId == WmKeyUp || messageId == WmSysKeyUp;
                // LlkhfAltDown shows that Alt was held when Escape changed state.
                var altEscape = keyboard.VirtualKey == (uint)Keys.Escape &&
                    (keyboard.Flags & LlkhfAltDown) != 0;
                if (physical && altEscape && enabled())
                {
                    // Key repeat sends repeated key-down events. Only the first one calls pressed;
                    // the rest are swallowed until the key is released.
                    if (keyDown && !escapeDown)
                    {
                        // Swallow repeats while this Host safety action is active.
                        escapeDown = true;
                        // An exception from the callback is swallowed so it never escapes into the
                        // native hook chain.
                        try { pressed(); } catch { }
                    }
                    if (keyUp) escapeDown = false;
                    // A nonzero result stops the key from reaching any other hook or application.
                    return new IntPtr(1);
                }
                // Escape may be released after Alt, without the Alt flag. This still clears
                // escapeDown, so the next press is seen.
                if (keyUp && keyboard.VirtualKey == (uint)Keys.Escape) escapeDown = false;
            }
            return CallNextHookEx(hook, code, message, data);
        }
        public void Dispose()
        {
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
            // Keeps the callback reachable until the hook is removed.
            GC.KeepAlive(callback);
        }
    }
}
