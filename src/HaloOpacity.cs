/*
 * Lets a user make one browser window that shows a fixed report title partly see-through, then
 * puts its original look back. Native wraps the window-style, layered-attribute and
 * window-property calls. Snapshot records a window's identity and original transparency, tags the
 * window with a random token property, and applies or restores alpha. OpacityForm picks a target,
 * either by polling for a single topmost match or by taking the foreground window after a
 * countdown, and captures a Snapshot on the first slider move below 100. Before that first change
 * the snapshot goes over a named pipe to a watchdog copy of this executable, which restores it if
 * the main process ends without clearing it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace HaloOpacity
{
    /// <summary>
    /// Thin wrappers over user32 and kernel32. Extended-style reads and writes choose the
    /// pointer-sized or 32-bit entry point from IntPtr.Size, so either process bitness works.
    /// </summary>
    static class Native
    {
        /// <summary>
        /// WS_EX_LAYERED extended-style bit; layered attributes only take effect while it is set.
        /// </summary>
        internal const long Layered = 0x00080000;
        /// <summary>
        /// LWA_ALPHA: tells SetLayeredWindowAttributes to use the alpha byte.
        /// </summary>
        internal const uint Alpha = 2;
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern IntPtr GetThreadDesktop(uint thread);
        [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder text, uint length, out uint needed);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll", SetLastError=true)] [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool EnumWindows(WindowEnumerator callback, IntPtr data);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr window, StringBuilder text, int length);
        [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW", SetLastError=true)] static extern IntPtr GetLong64(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint="GetWindowLongW", SetLastError=true)] static extern int GetLong32(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW", SetLastError=true)] static extern IntPtr SetLong64(IntPtr window, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint="SetWindowLongW", SetLastError=true)] static extern int SetLong32(IntPtr window, int index, int value);
        [DllImport("kernel32.dll", SetLastError=true)] static extern void SetLastError(uint error);
        [DllImport("user32.dll", SetLastError=true)] [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetLayeredWindowAttributes(IntPtr window, out uint key, out byte alpha, out uint flags);
        [DllImport("user32.dll", SetLastError=true)] [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetLayeredWindowAttributes(IntPtr window, uint key, byte alpha, uint flags);
        [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)] [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetProp(IntPtr window, string name, IntPtr value);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] internal static extern IntPtr GetProp(IntPtr window, string name);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] internal static extern IntPtr RemoveProp(IntPtr window, string name);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool RedrawWindow(IntPtr window, IntPtr update, IntPtr region, uint flags);
        [DllImport("user32.dll", SetLastError=true)] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// The 512-character buffer holds at most 511 characters plus the terminator, so a longer
        /// title comes back cut short.
        /// </summary>
        internal static string Title(IntPtr window)
        { var text = new StringBuilder(512); GetWindowText(window, text, text.Capacity); return text.ToString(); }
        /// <summary>
        /// Index 2 is UOI_NAME, and the length is given in bytes: 256 UTF-16 characters make 512.
        /// The name is Base64-encoded, and '/' is swapped for '_', so the result contains only
        /// letters, digits, '+', '=' and '_'.
        /// </summary>
        internal static string DesktopName()
        {
            var text = new StringBuilder(256); uint needed;
            Check(GetUserObjectInformation(GetThreadDesktop(GetCurrentThreadId()), 2, text, 512, out needed));
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(text.ToString())).Replace('/', '_');
        }
        /// <summary>
        /// Reads GWL_EXSTYLE (index -20). The last error is cleared first because 0 is a valid
        /// style. Only a 0 result together with a nonzero error counts as failure.
        /// </summary>
        internal static long Style(IntPtr window)
        {
            SetLastError(0); var value = IntPtr.Size == 8 ? GetLong64(window, -20).ToInt64() : GetLong32(window, -20);
            var error = Marshal.GetLastWin32Error(); if (value == 0 && error != 0) throw new Win32Exception(error); return value;
        }
        /// <summary>
        /// Writes the extended style, using the same zero-versus-error check on the returned
        /// previous value. It then calls SetWindowPos with NOSIZE, NOMOVE, NOZORDER, NOACTIVATE,
        /// NOOWNERZORDER and FRAMECHANGED, so the new style takes effect without moving, resizing,
        /// reordering or activating the window.
        /// </summary>
        internal static void Style(IntPtr window, long value)
        {
            SetLastError(0); var current = IntPtr.Size == 8 ? SetLong64(window, -20, new IntPtr(value)).ToInt64() : SetLong32(window, -20, (int)value);
            var error = Marshal.GetLastWin32Error(); if (current == 0 && error != 0) throw new Win32Exception(error);
            Check(SetWindowPos(window, IntPtr.Zero, 0, 0, 0, 0, 0x200|0x20|0x10|2|1|4));
        }
        /// <summary>
        /// Invalidates and erases the frame and all children, then repaints at once through
        /// RDW_UPDATENOW; the result is ignored.
        /// </summary>
        internal static void Refresh(IntPtr window) { RedrawWindow(window, IntPtr.Zero, IntPtr.Zero, 0x400|0x100|0x80|0x1|0x4); }
        internal static void Check(bool success) { if (!success) throw new Win32Exception(Marshal.GetLastWin32Error()); }
        /// <summary>
        /// UTC start ticks tell a window apart from a later process that reuses the same pid. This
        /// throws if the process has already exited.
        /// </summary>
        internal static long ProcessStarted(uint pid) { using (var process = Process.GetProcessById((int)pid)) return process.StartTime.ToUniversalTime().Ticks; }
        /// <summary>
        /// Returns true only for a visible window whose owning process has one of two accepted
        /// browser process names. Its title must equal the report title or the fixed host-name
        /// title, or start with the report title followed by " - ".
        /// </summary>
        internal static bool IsHaloBrowser(IntPtr window)
        {
            uint pid; GetWindowThreadProcessId(window, out pid);
            if (!IsWindowVisible(window) || pid == 0) return false;
            using (var process = Process.GetProcessById((int)pid))
                if (process.ProcessName != "chrome" && process.ProcessName != "msedge") return false;
            var title = Title(window);
            return title.Equals("Halo Reports", StringComparison.OrdinalIgnoreCase) ||
                title.StartsWith("Halo Reports - ", StringComparison.OrdinalIgnoreCase) ||
                title.Equals("viewer.clinic.example", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Collects visible windows that have WS_EX_TOPMOST (8), pass IsHaloBrowser and carry one
        /// of the two exact titles, so the " - " tab title never counts. The method returns a
        /// window only when exactly one matches. None or several matches give IntPtr.Zero, so an
        /// ambiguous case never connects.
        /// </summary>
        internal static IntPtr FindSingleFloatingHalo()
        {
            var matches = new List<IntPtr>();
            EnumWindows((window, data) =>
            {
                // A process that exits mid-check makes Style or the process lookup throw. That
                // window is skipped, and returning true keeps the enumeration going.
                try
                {
                    if (!IsWindowVisible(window) || (Style(window) & 8) == 0 || !IsHaloBrowser(window)) return true;
                    var title = Title(window);
                    if (title.Equals("Halo Reports", StringComparison.OrdinalIgnoreCase) ||
                        title.Equals("viewer.clinic.example", StringComparison.OrdinalIgnoreCase)) matches.Add(window);
                } catch { }
                return true;
            }, IntPtr.Zero);
            return matches.Count == 1 ? matches[0] : IntPtr.Zero;
        }
        delegate bool WindowEnumerator(IntPtr window, IntPtr data);
        /// <summary>
        /// Name of the ownership marker property. Its value is the Snapshot token, so a second tool
        /// refuses the window, and a snapshot stops matching once the property is removed.
        /// </summary>
        internal const string OwnerProperty = "HaloReports.Opacity.Companion.v1";
    }

    /// <summary>
    /// Identity of one window (handle, pid, thread, process start), its original layered state, and
    /// the token written to the marker property.
    /// </summary>
    sealed class Snapshot
    {
        internal IntPtr Window; internal uint Pid, Thread, Key, Flags; internal long Started;
        internal int Token; internal bool WasLayered; internal byte Opacity;

        /// <summary>
        /// For a window that was not layered, Opacity defaults to 255 and Flags to LWA_ALPHA. For a
        /// layered window, the current key, alpha and flags are read, and capture is refused if
        /// that read fails. The token is drawn from 1 to int.MaxValue - 1, so it is never zero, and
        /// a zero GetProp result still means the window is unowned.
        /// </summary>
        internal static Snapshot Capture(IntPtr window)
        {
            if (!Native.IsWindow(window)) throw new InvalidOperationException("The selected window has closed. Select it again.");
            var snapshot = new Snapshot { Window = window, Opacity = 255, Flags = Native.Alpha };
            snapshot.Thread = Native.GetWindowThreadProcessId(window, out snapshot.Pid);
            snapshot.Started = Native.ProcessStarted(snapshot.Pid);
            snapshot.WasLayered = (Native.Style(window) & Native.Layered) != 0;
            if (snapshot.WasLayered &&
                !Native.GetLayeredWindowAttributes(window, out snapshot.Key, out snapshot.Opacity, out snapshot.Flags))
                throw new InvalidOperationException("Chrome is using a transparency mode this tool cannot safely restore. No change was made.");
            if (Native.GetProp(window, Native.OwnerProperty) != IntPtr.Zero)
                throw new InvalidOperationException("Another Halo opacity tool is already controlling this window.");
            snapshot.Token = new Random().Next(1, int.MaxValue);
            Native.Check(Native.SetProp(window, Native.OwnerProperty, new IntPtr(snapshot.Token)));
            return snapshot;
        }
        /// <summary>
        /// The window counts as the same only if the handle lives, the thread and pid match, the
        /// process started within one second of the recorded time, and the token is still present.
        /// Any exception counts as false.
        /// </summary>
        internal bool SameWindow()
        {
            try
            {
                uint pid; return Native.IsWindow(Window) &&
                    Native.GetWindowThreadProcessId(Window, out pid) == Thread && pid == Pid &&
                    Math.Abs(Native.ProcessStarted(pid) - Started) < TimeSpan.TicksPerSecond &&
                    Native.GetProp(Window, Native.OwnerProperty) == new IntPtr(Token);
            }
            catch { return false; }
        }
        /// <summary>
        /// Accepts 30 to 99; callers treat 100 as a restore. Math.Round rounds halves to even: 30
        /// gives 76.5, which becomes 76; 50 gives 127.5, which becomes 128; 99 gives 252.45, which
        /// becomes 252. The existing color key and flags are kept, and LWA_ALPHA is added.
        /// </summary>
        internal void Apply(int percent)
        {
            if (percent < 30 || percent > 99) throw new ArgumentOutOfRangeException("percent");
            if (!SameWindow()) throw new InvalidOperationException("The selected window has closed or changed. Select it again.");
            Native.Style(Window, Native.Style(Window) | Native.Layered);
            var alpha = (byte)Math.Round(percent * 255.0 / 100.0);
            Native.Check(Native.SetLayeredWindowAttributes(Window, Key, alpha, Flags | Native.Alpha));
        }
        /// <summary>
        /// Once the marker is removed, SameWindow fails, so a second Restore of this snapshot does
        /// nothing. If restoring attributes throws, the marker stays in place.
        /// </summary>
        internal void Restore()
        {
            if (!SameWindow()) return;
            var style = Native.Style(Window);
            if (WasLayered) { Native.Style(Window, style | Native.Layered); Native.Check(Native.SetLayeredWindowAttributes(Window, Key, Opacity, Flags)); }
            else Native.Style(Window, style & ~Native.Layered);
            Native.Refresh(Window);
            Native.RemoveProp(Window, Native.OwnerProperty);
        }
        /// <summary>
        /// Nine fields joined by '|', in the exact order Parse reads them.
        /// </summary>
        internal string Serialize()
        {
            return string.Join("|", new object[] { Window.ToInt64(), Pid, Thread, Started, Token,
                WasLayered ? 1 : 0, Key, Opacity, Flags });
        }
        /// <summary>
        /// A line that is short or not numeric throws. Inside Watch, that exception ends the loop,
        /// and the previously armed snapshot is restored.
        /// </summary>
        internal static Snapshot Parse(string text)
        {
            var fields = text.Split('|');
            return new Snapshot { Window = new IntPtr(long.Parse(fields[0])), Pid = uint.Parse(fields[1]),
                Thread = uint.Parse(fields[2]), Started = long.Parse(fields[3]), Token = int.Parse(fields[4]),
                WasLayered = fields[5] == "1", Key = uint.Parse(fields[6]), Opacity = byte.Parse(fields[7]),
                Flags = uint.Parse(fields[8]) };
        }
    }

    /// <summary>
    /// The constructor starts this executable in watchdog mode, connected by a one-instance pipe
    /// with a GUID name. Arm hands over a snapshot before the first change, Disarm clears it after
    /// a normal restore, and Dispose asks the watchdog to quit.
    /// </summary>
    sealed class Recovery : IDisposable
    {
        NamedPipeServerStream pipe; StreamReader reader; StreamWriter writer; Process child;
        /// <summary>
        /// If the start or the 5-second connection wait fails, the pipe is disposed and the
        /// exception rises to Main, so no form runs without a watchdog.
        /// </summary>
        internal Recovery()
        {
            var name = "HaloOpacity-" + Guid.NewGuid().ToString("N");
            pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try {
                child = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--watchdog " + name) {
                    UseShellExecute=false, CreateNoWindow=true });
                var connected = pipe.BeginWaitForConnection(null, null);
                if (!connected.AsyncWaitHandle.WaitOne(5000)) throw new IOException("Could not start automatic recovery. No opacity changes are allowed.");
                pipe.EndWaitForConnection(connected);
                // AutoFlush pushes each line out at once; otherwise ARM could stay buffered while
                // Arm waits for the reply.
                reader = new StreamReader(pipe); writer = new StreamWriter(pipe) { AutoFlush = true };
            } catch { pipe.Dispose(); throw; }
        }
        /// <summary>
        /// Waits up to 5 seconds for the watchdog's OK. ChangeOpacity applies alpha only after this
        /// returns.
        /// </summary>
        internal void Arm(Snapshot snapshot)
        {
            writer.WriteLine("ARM " + snapshot.Serialize());
            var reply = reader.ReadLineAsync();
            if (!reply.Wait(5000) || reply.Result != "OK") throw new IOException("Automatic recovery is unavailable. No change was made.");
        }
        /// <summary>
        /// Sends CLEAR without waiting, since the watchdog replies only to ARM.
        /// </summary>
        internal void Disarm() { writer.WriteLine("CLEAR"); }
        /// <summary>
        /// Write errors are ignored because the child may already be gone.
        /// </summary>
        public void Dispose()
        {
            if (writer != null) try { writer.WriteLine("QUIT"); } catch { }
            if (pipe != null) pipe.Dispose(); if (child != null) child.Dispose();
        }

        /// <summary>
        /// Runs in the watchdog process. The loop ends on QUIT, on the pipe closing when the main
        /// process exits, or on any exception. The finally block then restores whatever is still
        /// armed. The token check in Restore makes this a no-op if the main process already
        /// restored the window.
        /// </summary>
        internal static void Watch(string name)
        {
            Snapshot armed = null;
            try {
                using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut))
                {
                    // Waits up to 7 seconds, longer than the parent's 5-second connection wait.
                    pipe.Connect(7000);
                    using (var reader = new StreamReader(pipe)) using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Each ARM replaces the previous snapshot. Unknown lines are ignored.
                            if (line.StartsWith("ARM ")) { armed = Snapshot.Parse(line.Substring(4)); writer.WriteLine("OK"); }
                            else if (line == "CLEAR") { armed = null; }
                            else if (line == "QUIT") break;
                        }
                    }
                }
            } catch { } finally { if (armed != null) try { armed.Restore(); } catch { } }
        }
    }

    /// <summary>
    /// Holds at most one Snapshot at a time. target and its pid, thread and start ticks identify
    /// the connected window before capture. snapshot is set only once opacity has actually changed.
    /// </summary>
    sealed class OpacityForm : Form
    {
        readonly Label hint, value; readonly TrackBar slider; readonly Button select; readonly System.Windows.Forms.Timer timer; readonly Recovery recovery;
        Snapshot snapshot; IntPtr target; uint targetPid, targetThread; long targetStarted; int countdown; bool updating;

        internal OpacityForm(Recovery guard, EventWaitHandle activate)
        {
            recovery = guard;
            Text="Halo Reports · Transparency"; Font=new System.Drawing.Font("Segoe UI",10);
            BackColor=Color.FromArgb(33,33,33); ForeColor=Color.FromArgb(227,227,227); ClientSize=new Size(440,353);
            MinimumSize=MaximumSize=Size; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; TopMost=true;
            StartPosition=FormStartPosition.CenterScreen;
            hint=new Label { Text="Open Halo's Always on top window.\nIt will connect automatically when detected." };
            hint.SetBounds(20,110,400,52);
            select=new Button { Text="Select manually (3 seconds)" }; select.SetBounds(20,170,400,38);
            value=new Label { Text="Opacity 100% · original appearance" }; value.SetBounds(20,220,400,26);
            // The minimum of 30 matches Apply's lower bound. The top value, 100, means restore
            // rather than alpha 255.
            slider=new TrackBar { Minimum=30,Maximum=100,Value=100,TickFrequency=10,SmallChange=5,LargeChange=10,Enabled=false };
            slider.SetBounds(14,249,410,42); slider.AccessibleName="Window opacity, 30 to 100 percent";
            var restore=new Button { Text="Restore && exit" }; restore.SetBounds(20,303,400,38);
            var browser=new Button(); browser.SetBounds(20,16,400,36);
            var websiteHint=new Label { Text="One-time setup: saves a local copy for website launch.\nUse Disconnect to undo. No automatic startup.", Font=new System.Drawing.Font("Segoe UI",8.5f) }; websiteHint.SetBounds(20,58,400,36);
            // Sets the caption from the current state of BrowserConnection; this runs once now and
            // again after each toggle.
            Action connectionLabel = delegate() { browser.Text = BrowserConnection.Enabled() ? "Disconnect website launch" : "Enable website launch"; }; connectionLabel();
            browser.Click += delegate { try { if (BrowserConnection.Enabled()) BrowserConnection.Disconnect(); else BrowserConnection.Enable(); connectionLabel(); hint.Text = BrowserConnection.Enabled() ? "Website launch enabled.\nUse Open transparency on Halo Reports." : "Website launch disconnected.\nYou can still use this tool manually."; } catch (Exception error) { ShowError("Website connection", error); } };
            foreach (var button in new[] { select, restore, browser }) { button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderColor=Color.FromArgb(87,87,87); button.BackColor=Color.FromArgb(45,45,45); button.ForeColor=ForeColor; }
            Controls.AddRange(new Control[] { browser,websiteHint,hint,select,value,slider,restore });
            select.Click+=delegate { BeginSelection(); }; restore.Click+=delegate { Close(); }; slider.ValueChanged+=delegate { ChangeOpacity(); };
            timer=new System.Windows.Forms.Timer { Interval=1000 }; timer.Tick+=delegate { SelectionTick(); };
            // Each 250 ms tick polls the activation event without blocking. WaitOne(0) on the
            // auto-reset event also consumes the signal, so one relaunch brings the form forward
            // once. Every fourth tick, about once a second, AutoDetect runs. Command 9 is
            // SW_RESTORE.
            var poll = new System.Windows.Forms.Timer { Interval=250 }; int detectionTicks = 0;
            poll.Tick += delegate { if (++detectionTicks % 4 == 0) AutoDetect(); if (!activate.WaitOne(0)) return; ShowInTaskbar = true; Native.ShowWindow(Handle, 9); Show(); Activate(); Native.SetForegroundWindow(Handle); };
            poll.Start(); Shown += delegate { AutoDetect(); }; FormClosed += delegate { poll.Dispose(); };
            // If restoring throws, the form stays open, and both the snapshot and the watchdog's
            // armed copy remain.
            FormClosing+=delegate(object sender,FormClosingEventArgs e) { timer.Stop(); if (!TryRestore()) e.Cancel=true; };
        }
        /// <summary>
        /// Setting slider.Value raises ValueChanged, and the updating flag stops ChangeOpacity from
        /// running again for this programmatic change.
        /// </summary>
        void SetValue(int percent) { updating=true; slider.Value=percent; updating=false; value.Text="Opacity "+percent+"%"+(percent==100?" · original appearance":" · see-through"); }
        /// <summary>
        /// If Restore throws, snapshot stays set, the watchdog stays armed, and false is returned.
        /// On success the slider shows 100, whether or not anything had been captured.
        /// </summary>
        bool TryRestore()
        {
            try { if (snapshot != null) { snapshot.Restore(); snapshot=null; recovery.Disarm(); } SetValue(100); hint.Text="Original appearance restored.\nYou can adjust again or close this tool."; return true; }
            catch (Exception error) { ShowError("Restore failed", error); return false; }
        }
        /// <summary>
        /// The snapshot belongs to the old target, so it is restored before a new window is chosen.
        /// </summary>
        void BeginSelection()
        {
            if (!TryRestore()) return;
            target=IntPtr.Zero; slider.Enabled=false; countdown=3; select.Enabled=false;
            hint.Text="Click the Halo floating window within 3 seconds.\nWait until selection is confirmed."; timer.Start();
        }
        /// <summary>
        /// Example: countdown 3 becomes 2 on the first tick and 1 on the second. The third tick
        /// reaches 0 and takes the foreground window, about three seconds after the click.
        /// </summary>
        void SelectionTick()
        {
            if (--countdown>0) { hint.Text="Click the Halo floating window: "+countdown+" seconds left.\nWait until selection is confirmed."; return; }
            timer.Stop(); select.Enabled=true;
            IntPtr selected;
            try { selected=Native.GetForegroundWindow(); if (!Native.IsHaloBrowser(selected)) throw new InvalidOperationException("Select Halo Reports in Chrome or Edge. Other apps, including PACS, are not changed.");
                ConnectTarget(selected); }
            catch (Exception error) { ShowError("Window not selected", error); }
        }
        /// <summary>
        /// Records identity and enables the slider; nothing is captured or changed until the slider
        /// moves.
        /// </summary>
        void ConnectTarget(IntPtr selected)
        {
            targetThread=Native.GetWindowThreadProcessId(selected,out targetPid); targetStarted=Native.ProcessStarted(targetPid); target=selected;
            slider.Enabled=true; hint.Text="Selection confirmed.\nYou can now change opacity using the slider.";
        }
        /// <summary>
        /// Skipped during a manual countdown, and a live target is kept. A vanished target is
        /// restored and dropped. If that restore fails, the target stays and detection retries on
        /// the next tick. Errors from detection are ignored.
        /// </summary>
        void AutoDetect()
        {
            if (timer.Enabled) return;
            if (target != IntPtr.Zero && TargetExists()) return;
            if (target != IntPtr.Zero)
            {
                if (!TryRestore()) return;
                target = IntPtr.Zero; slider.Enabled=false;
                hint.Text="Open Halo's Always on top window.\nWaiting to connect automatically…";
            }
            try { var detected = Native.FindSingleFloatingHalo(); if (detected != IntPtr.Zero) ConnectTarget(detected); } catch { }
        }
        /// <summary>
        /// The same identity test as Snapshot.SameWindow, but with no token and an exact start-time
        /// match, so it works before any capture.
        /// </summary>
        bool TargetExists()
        {
            try { uint pid; return Native.IsWindow(target) && Native.GetWindowThreadProcessId(target,out pid)==targetThread && pid==targetPid && Native.ProcessStarted(pid)==targetStarted; }
            catch { return false; }
        }
        void ChangeOpacity()
        {
            if (updating) return;
            // 100 restores the original attributes, so a window that was never layered loses the
            // layered bit again.
            int percent=slider.Value; if (percent == 100) { TryRestore(); return; }
            try {
                if (!TargetExists()) throw new InvalidOperationException("The Halo window has closed. Select the new floating window.");
                if (!Native.IsHaloBrowser(target)) throw new InvalidOperationException("This window is no longer showing Halo Reports. Its original opacity will be restored.");
                // Capture, then Arm, then Apply: the watchdog holds the snapshot before any alpha
                // changes. A failed Arm still leaves snapshot set, so TryRestore removes the
                // marker.
                if (snapshot == null) { snapshot=Snapshot.Capture(target); recovery.Arm(snapshot); }
                snapshot.Apply(percent); value.Text="Opacity "+percent+"% · see-through";
            }
            catch (Exception error) { TryRestore(); ShowError("Could not change opacity", error); }
        }
        void ShowError(string title, Exception error)
        {
            MessageBox.Show(this, error.Message+"\n\nIf needed, close only the Halo floating window and reopen it from the original tab.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    static class Program
    {
        /// <summary>
        /// '--watchdog name' runs the recovery loop and returns 0. '--self-test' returns
        /// SelfTest.Run's result. Otherwise the UI starts, and Main returns 1 if Recovery or the
        /// form throws.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--watchdog") { Recovery.Watch(args[1]); return 0; }
            if (args.Length == 1 && args[0] == "--self-test") return SelfTest.Run();
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            bool first;
            // The encoded desktop name gives each desktop its own single instance within the
            // session's Local namespace.
            var name = @"Local\HaloReportsOpacityCompanion-" + Native.DesktopName();
            var handoff = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-activate");
            try {
                using (var single=new Mutex(true,name,out first))
                {
                    // A later launch only signals the event and exits; the running form's poll
                    // timer then shows itself.
                    if (!first) { handoff.Set(); return 0; }
                    // Disposing Recovery after Application.Run returns sends QUIT to the watchdog.
                    try { using (var guard=new Recovery()) Application.Run(new OpacityForm(guard, handoff)); }
                    catch (Exception error) { MessageBox.Show(error.Message, "Halo transparency"); return 1; }
                }
            }
            finally { handoff.Dispose(); }
            return 0;
        }
    }
}
