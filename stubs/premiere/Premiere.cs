// Stand-in for Adobe Premiere Pro, a whole host program that is not rebuilt here: it holds
// Premiere's windows, menus and dialogs as plain state, answers the user32 stand-in
// (stubs/user32) about them on a Unix socket ($PREMIERE_SOCKET, default
// /tmp/premiere-stand-in.sock), and prints one line for each thing it does.
// Each argument is one open timeline, "name=clip,clip,...": the first has the focus with all
// its clips selected; a clip ending in '!' has no audio, one ending in '?' cannot be read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Unix;

static class Premiere
{
    class Window
    {
        public int Handle, Parent, Id, Selection;
        public string Class, Text;
        public bool Enabled = true, Chosen;
    }

    class Clip
    {
        public string Name;
        public bool NoAudio, Unreadable;
    }

    class Timeline
    {
        public string Name;
        public List<Clip> Clips = new List<Clip>();
        public HashSet<Clip> Selected = new HashSet<Clip>();
    }

    class Entry
    {
        public string Text;
        public int Id, Sub;
        public bool Gray;
    }

    const int MAIN = 1, MENUBAR = 0x10, EDIT = 0x11, CLIP = 0x12, WINDOW = 0x13, TIMELINES = 0x14;
    const int SELECT_ALL = 101, DESELECT_ALL = 102, SYNCHRONIZE = 201, TIMELINE = 301;
    const long WM_COMMAND = 0x111, BM_CLICK = 0xF5, CB_SETCURSEL = 0x14E, CB_GETCURSEL = 0x147;
    const long VK_RETURN = 0x0D, VK_ESCAPE = 0x1B;
    const string AUDIO = "&Audio";

    static readonly object gate = new object();
    static readonly List<Window> windows = new List<Window>();
    static readonly List<Timeline> timelines = new List<Timeline>();
    static readonly Queue<Tuple<DateTime, long[]>> posted = new Queue<Tuple<DateTime, long[]>>();
    static Timeline focused;
    static Window dialog;
    static int next = MAIN, foreground;

    static void Say(string line)
    {
        Console.WriteLine(line);
        Console.Out.Flush();
    }

    static string Names(IEnumerable<Clip> clips) { return string.Join(", ", clips.Select(c => c.Name)); }

    static Window Find(long handle) { return windows.FirstOrDefault(w => w.Handle == handle); }

    static Window Open(int parent, string type, string text, int id = 0)
    {
        Window w = new Window { Handle = next++, Parent = parent, Class = type, Text = text, Id = id };
        windows.Add(w);
        if (parent == 0) foreground = w.Handle;
        return w;
    }

    // A one-button dialog, as Premiere shows its reports and alerts.
    static Window Alert(string title, string text)
    {
        Window w = Open(0, "#32770", title);
        Open(w.Handle, "Static", text);
        Open(w.Handle, "Button", "OK", 1);
        return w;
    }

    static void Close(Window w)
    {
        windows.RemoveAll(c => c == w || c.Parent == w.Handle);
        if (foreground == w.Handle) foreground = windows.Last(t => t.Parent == 0).Handle;
    }

    // Every other top-level window is modal: the main window is disabled while one is open.
    static bool Enabled(Window w)
    {
        return w.Handle == MAIN ? windows.All(t => t.Parent != 0 || t.Handle == MAIN) : w.Enabled;
    }

    static Entry Item(string text, int id, bool gray) { return new Entry { Text = text, Id = id, Gray = gray }; }
    static Entry Popup(string text, int sub) { return new Entry { Text = text, Sub = sub }; }

    static Entry[] Menu(long handle)
    {
        int selected = focused == null ? 0 : focused.Selected.Count;
        switch (handle)
        {
            case MENUBAR: return new[] { Popup("&Edit", EDIT), Popup("&Clip", CLIP), Popup("&Window", WINDOW) };
            case EDIT:
                return new[]
                {
                    Item("Select &All\tCtrl+A", SELECT_ALL, focused == null),
                    Item("Deselect All\tCtrl+Shift+A", DESELECT_ALL, selected == 0)
                };
            case CLIP: return new[] { Item("Synchroni&ze...", SYNCHRONIZE, selected < 2) };
            case WINDOW: return new[] { Popup("Timelines", TIMELINES) };
            case TIMELINES:
                return timelines.Select((t, i) => Item(t.Name.Replace("&", "&&"), TIMELINE + i, false)).ToArray();
        }
        return null;
    }

    static void Command(long id)
    {
        Entry item = new long[] { EDIT, CLIP, TIMELINES }.SelectMany(Menu).FirstOrDefault(e => e.Id == id);
        if (item == null || item.Gray) return;
        if (id >= TIMELINE)
        {
            focused = timelines[(int)id - TIMELINE];
            Say("focus " + focused.Name);
        }
        else if (id == SELECT_ALL)
        {
            focused.Selected.UnionWith(focused.Clips);
            Say("select all " + focused.Name + ": " + Names(focused.Clips));
        }
        else if (id == DESELECT_ALL)
        {
            focused.Selected.Clear();
            Say("deselect all " + focused.Name);
        }
        else if (id == SYNCHRONIZE)
        {
            dialog = Open(0, "#32770", "Synchronize Clips");
            string[] methods = { "Clip Start", "Clip End", "Timecode", "Clip Marker", AUDIO };
            for (int i = 0; i < methods.Length; i++)
                Open(dialog.Handle, "Button", methods[i], 1001 + i).Chosen = i == 0;
            Window combo = Open(dialog.Handle, "ComboBox", "2", 1006);
            combo.Selection = 1;
            combo.Enabled = false;
            Open(dialog.Handle, "Button", "OK", 1);
            Open(dialog.Handle, "Button", "Cancel", 2);
        }
    }

    static void Click(Window button)
    {
        Window owner = Find(button.Parent);
        if (owner != dialog)
        {
            if (button.Id == 1) Close(owner);
            return;
        }
        List<Window> controls = windows.Where(c => c.Parent == dialog.Handle).ToList();
        Window combo = controls.First(c => c.Class == "ComboBox");
        if (button.Id == 2)
        {
            Close(dialog);
            dialog = null;
            Say("cancel");
        }
        else if (button.Id == 1)
        {
            Window chosen = controls.First(c => c.Chosen);
            string method = chosen.Text.Replace("&", "").ToLowerInvariant()
                + (chosen.Text == AUDIO ? " channel " + (combo.Selection + 1) : "");
            Close(dialog);
            dialog = null;
            Synchronize(focused, method);
        }
        else
        {
            foreach (Window c in controls) c.Chosen = c == button;
            combo.Enabled = button.Text == AUDIO;
        }
    }

    // Runs while the progress window is up: the reports first, then about a second of work.
    static void Synchronize(Timeline line, string method)
    {
        List<Clip> clips = line.Clips.Where(line.Selected.Contains).ToList();
        Window progress = Open(0, "Premiere Pro Progress", "Synchronizing");
        Open(progress.Handle, "msctls_progress32", "");
        List<Window> reports = clips.Where(c => c.Unreadable).Select(c =>
        {
            Say("report: " + c.Name);
            return Alert("Translation Report", "Unsupported file format: " + c.Name);
        }).ToList();
        new Thread(delegate()
        {
            while (true)
            {
                lock (gate) if (!reports.Any(windows.Contains)) break;
                Thread.Sleep(100);
            }
            Thread.Sleep(1000);
            lock (gate)
            {
                clips.RemoveAll(c => c.Unreadable);
                Clip mute = method.StartsWith("audio") ? clips.FirstOrDefault(c => c.NoAudio) : null;
                if (mute != null)
                {
                    string text = "Synchronization failed: " + mute.Name + " has no audio.";
                    Alert("Adobe Premiere Pro", text);
                    Say("failed: " + text);
                }
                else Say("synchronize " + line.Name + ": " + Names(clips) + " by " + method);
                Close(progress);
            }
        }).Start();
    }

    static long Message(Window w, long msg, long wParam)
    {
        if (w == null) return 0;
        if (msg == WM_COMMAND && w.Handle == MAIN) Command(wParam & 0xFFFF);
        else if (msg == WM_COMMAND)
        {
            Window button = windows.FirstOrDefault(c => c.Parent == w.Handle && c.Class == "Button" && c.Id == (wParam & 0xFFFF));
            if (button != null) Click(button);
        }
        else if (msg == BM_CLICK && w.Class == "Button") Click(w);
        else if (msg == CB_SETCURSEL && w.Class == "ComboBox")
        {
            if (wParam < 0 || wParam > 3) return -1;
            w.Selection = (int)wParam;
            w.Text = (wParam + 1).ToString();
            return wParam;
        }
        else if (msg == CB_GETCURSEL && w.Class == "ComboBox") return w.Selection;
        return 0;
    }

    // Return and Escape press a dialog's OK (id 1) and Cancel (id 2).
    static void Key(long vk)
    {
        Window button = windows.FirstOrDefault(c => c.Parent == foreground && c.Class == "Button"
            && c.Id == (vk == VK_RETURN ? 1 : vk == VK_ESCAPE ? 2 : -1));
        if (button != null) Click(button);
    }

    static string Units(string s) { return string.Join(" ", (s ?? "").Select(c => (int)c)); }

    static string Flag(bool b) { return b ? "1" : "0"; }

    // One request: a function's name and its whole-number arguments; the answer is whole numbers too.
    static string Answer(string request)
    {
        string[] words = request.Split(' ');
        long[] n = words.Skip(1).Select(long.Parse).ToArray();
        Window w = n.Length > 0 ? Find(n[0]) : null;
        Entry[] menu = n.Length > 0 ? Menu(n[0]) : null;
        Entry item = menu != null && n.Length > 1 && n[1] >= 0 && n[1] < menu.Length ? menu[n[1]] : null;
        switch (words[0])
        {
            case "EnumWindows": return string.Join(" ", windows.Where(t => t.Parent == 0).Select(t => t.Handle));
            case "EnumChildWindows": return string.Join(" ", windows.Where(c => c.Parent == n[0]).Select(c => c.Handle));
            case "GetWindowThreadProcessId": return w == null ? "0" : Process.GetCurrentProcess().Id.ToString();
            case "IsWindow":
            // Every existing window counts as visible here; real Windows reports false for a
            // window that exists but is hidden.
            case "IsWindowVisible": return Flag(w != null);
            case "IsWindowEnabled": return Flag(w != null && Enabled(w));
            case "GetWindowText": return Units(w == null ? "" : w.Text);
            case "GetClassName": return Units(w == null ? "" : w.Class);
            case "GetMenu": return n[0] == MAIN ? MENUBAR.ToString() : "0";
            case "GetMenuItemCount": return menu == null ? "-1" : menu.Length.ToString();
            case "GetSubMenu": return item == null ? "0" : item.Sub.ToString();
            case "GetMenuItemID": return item == null || item.Sub != 0 ? "-1" : item.Id.ToString();
            case "GetMenuState": return item == null ? "-1" : Flag(item.Gray);
            case "GetMenuString": return Units(item == null ? "" : item.Text);
            case "SendMessage": return Message(w, n[1], n[2]).ToString();
            case "PostMessage":
                posted.Enqueue(Tuple.Create(DateTime.UtcNow.AddMilliseconds(150), n));
                return Flag(w != null);
            case "SetForegroundWindow":
                // Any top-level window here becomes the foreground at once; real Windows may
                // refuse SetForegroundWindow for a process that is not allowed to take the
                // foreground.
                if (w != null && w.Parent == 0) foreground = w.Handle;
                return Flag(foreground == n[0]);
            case "GetForegroundWindow": return foreground.ToString();
            case "GetDlgCtrlID": return w == null ? "0" : w.Id.ToString();
            case "Key":
                Key(n[0]);
                return "0";
        }
        return "";
    }

    static void Main(string[] args)
    {
        foreach (string arg in args)
        {
            int eq = arg.IndexOf('=');
            Timeline line = new Timeline { Name = arg.Substring(0, eq) };
            foreach (string name in arg.Substring(eq + 1).Split(',').Where(c => c.Length > 0))
                line.Clips.Add(new Clip
                {
                    Name = name.TrimEnd('!', '?'),
                    NoAudio = name.EndsWith("!"),
                    Unreadable = name.EndsWith("?")
                });
            timelines.Add(line);
        }
        focused = timelines.FirstOrDefault();
        if (focused != null) focused.Selected.UnionWith(focused.Clips);
        Open(0, "Premiere Pro", "Adobe Premiere Pro");
        // The UI thread: it gets to each posted message about 0.15 s after it was posted.
        new Thread(delegate()
        {
            while (true)
            {
                Thread.Sleep(10);
                lock (gate)
                    while (posted.Count > 0 && posted.Peek().Item1 <= DateTime.UtcNow)
                    {
                        long[] m = posted.Dequeue().Item2;
                        Message(Find(m[0]), m[1], m[2]);
                    }
            }
        }) { IsBackground = true }.Start();

        string path = Environment.GetEnvironmentVariable("PREMIERE_SOCKET") ?? "/tmp/premiere-stand-in.sock";
        File.Delete(path);
        UnixListener listener = new UnixListener(path);
        listener.Start();
        Say("listening on " + path);
        while (true)
            using (UnixClient client = listener.AcceptUnixClient())
            using (Stream stream = client.GetStream())
            {
                string request = new StreamReader(stream).ReadLine() ?? "";
                string answer;
                lock (gate) answer = Answer(request.Trim());
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(answer + "\n");
                writer.Flush();
            }
    }
}
