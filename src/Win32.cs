using System;
using System.Runtime.InteropServices;

namespace GarnoVex
{
    // ---- user32: input sent to the active window ----
    static class Native
    {
        public const uint INPUT_KEYBOARD = 1;
        public const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
        // The union is as large as its largest member, MOUSEINPUT, so that Marshal.SizeOf(INPUT)
        // is the size SendInput expects (28 bytes in 32 bits, 40 in 64).
        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT { public uint type; public InputUnion u; }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, uint uMapType);
    }

    // ---- user32: low-level keyboard hook ----
    static class LL
    {
        public delegate IntPtr Proc(int nCode, IntPtr wParam, IntPtr lParam);
        public const int WH_KEYBOARD_LL = 13, WM_KEYUP = 0x0101, WM_SYSKEYUP = 0x0105;
        public const uint LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10;
        // dwExtraInfo of the input this program sends itself.
        public static readonly IntPtr Magic = (IntPtr)0x45465544;

        [StructLayout(LayoutKind.Sequential)]
        public struct KBD { public uint vkCode, scanCode, flags, time; public IntPtr dwExtraInfo; }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, Proc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);
    }

    struct KeyEvt
    {
        public uint Vk, Scan, Flags;
        public bool Up;
        public int Tick;
    }

    static class KeyMap
    {
        // Set-1 scan codes 0x02-0x35 on the US layout, unshifted then shifted; a space marks a key
        // that types no character here.
        const string Lower = "1234567890-=  qwertyuiop[]  asdfghjkl;'` \\zxcvbnm,./";
        const string Upper = "!@#$%^&*()_+  QWERTYUIOP{}  ASDFGHJKL:\"~ |ZXCVBNM<>?";

        public static char Physical(int scan, bool shift)
        {
            if (scan == 0x39) return ' ';
            int i = scan - 0x02;
            if (i < 0 || i >= Lower.Length || Lower[i] == ' ') return '\0';
            return shift ? Upper[i] : Lower[i];
        }

        public static bool Shift() { return (Native.GetAsyncKeyState(0x10) & 0x8000) != 0; }
    }
}
