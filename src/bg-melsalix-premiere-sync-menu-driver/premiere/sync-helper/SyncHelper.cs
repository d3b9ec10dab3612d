/*
 * Shared groundwork for a helper that drives another process's main menu and dialogs from outside:
 * Win32, MSAA and input declarations, the item and element records, and the process-wide state.
 * Work is logged through Log into steps, dialog descriptions go into dump, and Finish turns both
 * into a single JSON object on standard output and ends the process. Windows() lists only windows
 * of the process whose id is in pid, so pid has to be set before it is called, and main must hold
 * the menu-bearing window before any menu code runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Accessibility;
using System.Windows;
using System.Windows.Automation;

static partial class SyncHelper
{
    // --- win32: window of the process, classes, ids ---

    delegate bool EnumProc(IntPtr h, IntPtr p);
    /// <summary>
    /// EnumWindows and EnumChildWindows keep calling the EnumProc callback while it returns true;
    /// every callback here returns true, so enumeration always runs to the end.
    /// </summary>
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern IntPtr GetMenu(IntPtr h);
    [DllImport("user32.dll")] static extern int GetMenuItemCount(IntPtr m);
    [DllImport("user32.dll")] static extern IntPtr GetSubMenu(IntPtr m, int i);
    [DllImport("user32.dll")] static extern uint GetMenuItemID(IntPtr m, int i);
    [DllImport("user32.dll")] static extern uint GetMenuState(IntPtr m, uint id, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetMenuString(IntPtr m, uint id, StringBuilder s, int n, uint flags);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    /// <summary>
    /// Used only through Send, which passes SMTO_ABORTIFHUNG and a 3000 ms limit so that a hung
    /// target cannot block the helper.
    /// </summary>
    [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint ms, out IntPtr result);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr h);
    [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);

    /// <summary>
    /// WM_INITMENU and WM_INITMENUPOPUP are sent before menu states are read, so the owner can
    /// update grayed items as if a user had opened the menu.
    /// </summary>
    const uint WM_COMMAND = 0x111, WM_INITMENU = 0x116, WM_INITMENUPOPUP = 0x117, WM_CLOSE = 0x10;
    const uint BM_CLICK = 0xF5;
    const uint CB_SETCURSEL = 0x14E, CB_GETCURSEL = 0x147, CBN_SELCHANGE = 1;
    const uint MF_BYPOSITION = 0x400, MF_GRAYED = 1, MF_DISABLED = 2, SMTO_ABORTIFHUNG = 2;
    /// <summary>
    /// OBJID_CLIENT is -4 written as an unsigned value, matching the uint parameter of
    /// AccessibleObjectFromWindow.
    /// </summary>
    const uint OBJID_CLIENT = 0xFFFFFFFC;
    const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2;
    const ushort VK_RETURN = 0x0D, VK_ESCAPE = 0x1B;

    // IAccessible roles
    const int ROLE_PUSHBUTTON = 43, ROLE_CHECKBUTTON = 44, ROLE_RADIOBUTTON = 45, ROLE_COMBOBOX = 46;
    /// <summary>
    /// Bit flags tested against Acc.State, which holds the value of accState.
    /// </summary>
    const int STATE_UNAVAILABLE = 0x1, STATE_CHECKED = 0x10;

    // ---------- the main menu ----------

    class Item
    {
        /// <summary>
        /// Handle of the menu that holds this item; together with Index it addresses the item by
        /// position.
        /// </summary>
        public IntPtr Menu;
        public int Index;
        /// <summary>
        /// Command id of the item; Press posts its low 16 bits in WM_COMMAND.
        /// </summary>
        public uint Id;
        /// <summary>
        /// Raw is the full menu string, including any tab and accelerator text; Title is Raw after
        /// Clean; Keys is the trimmed text after the tab, or empty.
        /// </summary>
        public string Raw, Title, Keys;
        /// <summary>
        /// Title of the top-level menu this item sits under; empty for items read straight from the
        /// menu bar.
        /// </summary>
        public string Top;
        /// <summary>
        /// Handle of the item's own submenu, or zero when the item is a plain command.
        /// </summary>
        public IntPtr Sub;
        /// <summary>
        /// Parent and ParentIndex locate the popup that holds this item inside its owner menu;
        /// Refresh passes ParentIndex as the WM_INITMENUPOPUP position.
        /// </summary>
        public IntPtr Parent;
        public int ParentIndex;
    }

    // One accessible element as read through MSAA.
    class Acc
    {
        /// <summary>
        /// Obj with Id 0 is the element itself; a non-zero Id names a simple child that only exists
        /// through its parent's methods.
        /// </summary>
        public IAccessible Obj;
        public int Id;
        public int Role;
        public int State;
        /// <summary>
        /// Screen rectangle from accLocation; ChooseAudio compares these values to pair the Audio
        /// control with the combo box next to it.
        /// </summary>
        public int X, Y, W, H;
        /// <summary>
        /// Text fields start empty rather than null, so regex matches and log lines never see null.
        /// </summary>
        public string Name = "";
        public string Value = "";
        public string Action = "";
    }

    // 64-bit layout: the keyboard union starts at offset 8.
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    struct INPUT
    {
        /// <summary>
        /// With Explicit layout and Size 40, Marshal.SizeOf gives 40, which Keys passes to
        /// SendInput as the size of each entry.
        /// </summary>
        [FieldOffset(0)] public uint type;
        /// <summary>
        /// ki starts at 8 because on 64-bit the union after the 4-byte type is aligned to pointer
        /// size.
        /// </summary>
        [FieldOffset(8)] public KEYBDINPUT ki;
    }

    /// <summary>
    /// Sequential layout matching the native KEYBDINPUT; extra is the pointer-sized extra-info
    /// field and stays zero.
    /// </summary>
    struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr extra;
    }

    /// <summary>
    /// Returns an HRESULT; Msaa treats only 0 as success.
    /// </summary>
    [DllImport("oleacc.dll")]
    static extern int AccessibleObjectFromWindow(IntPtr h, uint id, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object acc);
    /// <summary>
    /// Fills children with either IAccessible objects or boxed int child ids; obtained tells how
    /// many entries were written.
    /// </summary>
    [DllImport("oleacc.dll")]
    static extern int AccessibleChildren(IAccessible parent, int start, int count,
        [Out] object[] children, out int obtained);

    /// <summary>
    /// Set inside Finish under gate, so only the first Finish writes a report.
    /// </summary>
    static bool finished;
    /// <summary>
    /// Process id whose windows Windows() returns; Run and WatchReports assign it before each
    /// enumeration.
    /// </summary>
    static uint pid;
    /// <summary>
    /// The window holding the menu bar; every menu message and Enabled check goes to it.
    /// </summary>
    static IntPtr main;
    /// <summary>
    /// Log lines in call order; Finish prints them as the "steps" array.
    /// </summary>
    static readonly List<string> steps = new List<string>();
    /// <summary>
    /// Descriptions of dialog windows filled by Describe; Finish prints them as "dialog", and Run
    /// clears it before describing a failure window.
    /// </summary>
    static readonly List<string> dump = new List<string>();
    /// <summary>
    /// Guards steps and the finished flag, since the watchdog thread and the main thread can both
    /// call Log and Finish.
    /// </summary>
    static readonly object gate = new object();

    static void Log(string s) { lock (gate) steps.Add(s); }

    static string Json(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s ?? "")
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 0x20) b.AppendFormat("\\u{0:x4}", (int)c);
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// The first caller builds the report, writes it and exits; a later caller finds finished set
    /// and returns at once, while the first caller's Environment.Exit ends the process. Callers
    /// rely on the first call not returning, as Run does after each failing check.
    /// </summary>
    static void Finish(bool ok, string code = "", string message = "")
    {
        lock (gate)
        {
            if (finished) return;
            finished = true;
            string text = "{\"ok\":" + (ok ? "true" : "false") + ",\"error\":" + Json(code)
                + ",\"message\":" + Json(message)
                + ",\"steps\":[" + string.Join(",", steps.Select(Json)) + "]"
                + ",\"dialog\":[" + string.Join(",", dump.Select(Json)) + "]}\n";
            // UTF-8 without a byte order mark, so the output begins directly with the opening
            // brace.
            byte[] data = new UTF8Encoding(false).GetBytes(text);
            using (Stream o = Console.OpenStandardOutput()) o.Write(data, 0, data.Length);
        }
        // The exit code is 0 for success and failure alike; the "ok" field in the JSON carries the
        // result.
        Environment.Exit(0);
    }

    /// <summary>
    /// Polls test every 100 ms until the deadline and then tests once more, so a condition that
    /// turns true at the last moment still counts; Wait(0.3, ...) makes about four checks.
    /// </summary>
    static bool Wait(double seconds, Func<bool> test)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (test()) return true;
            Thread.Sleep(100);
        }
        return test();
    }

    /// <summary>
    /// Text longer than the 512-char buffer comes back cut short.
    /// </summary>
    static string Text(IntPtr h)
    {
        StringBuilder s = new StringBuilder(512);
        GetWindowText(h, s, s.Capacity);
        return s.ToString();
    }

    static string Class(IntPtr h)
    {
        StringBuilder s = new StringBuilder(256);
        GetClassName(h, s, s.Capacity);
        return s.ToString();
    }

    /// <summary>
    /// The result of the call is read from r; the return value of SendMessageTimeout itself is not
    /// checked.
    /// </summary>
    static IntPtr Send(IntPtr h, uint msg, IntPtr w, IntPtr l)
    {
        IntPtr r;
        SendMessageTimeout(h, msg, w, l, SMTO_ABORTIFHUNG, 3000, out r);
        return r;
    }

    /// <summary>
    /// Visible top-level windows of pid, in the order EnumWindows reports them; the callback's
    /// local pid shadows the field, hence the SyncHelper.pid qualifier.
    /// </summary>
    static List<IntPtr> Windows()
    {
        List<IntPtr> list = new List<IntPtr>();
        EnumWindows(delegate(IntPtr h, IntPtr p)
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            if (pid == SyncHelper.pid && IsWindowVisible(h)) list.Add(h);
            return true;
        }, IntPtr.Zero);
        return list;
    }
}
