/*
 * Runs a built-in self-test, writes PASS or FAIL with the exception text to self-test.txt beside
 * the executable, and returns 0 or 1. It first drives BrowserConnection's core methods against an
 * in-memory registration to check the command format, refusal of a foreign owner, and rollback. It
 * then uses a throwaway form to check that Snapshot sets and restores layered alpha exactly, keeps
 * unrelated style changes, and rejects out-of-range opacity. Last, it checks that Recovery
 * restores an abandoned window.
 */
using System;
using System.IO;
using System.Windows.Forms;
namespace HaloOpacity {
static class SelfTest {
static void Assert(bool value, string message) { if (!value) throw new Exception(message); }
/// <summary>
/// In-memory registration whose Write claims ownership before it may throw, so a failed write still
/// leaves an owner for the rollback check to clear.
/// </summary>
sealed class MemoryRegistration : IProtocolRegistration { internal string CurrentOwner, Command; internal bool Fail; public string Owner { get { return CurrentOwner; } }
 public void Write(string command) { CurrentOwner = "VelviTo.Transparency.v1"; Command = command; if (Fail) throw new IOException("Synthetic registry error"); }
 public void Delete() { CurrentOwner = Command = null; } }
internal static int Run() {
 string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt");
 try {
  var r = new MemoryRegistration(); bool copied=false;
  BrowserConnection.EnableCore(r, delegate { copied=true; }, @"C:\Synthetic Path\Halo.exe"); Assert(copied && r.Command == "\"C:\\Synthetic Path\\Halo.exe\" --from-website", "Quoted fixed command without URL arguments");
  BrowserConnection.DisconnectCore(r); Assert(r.Owner == null, "Disconnect own connection");
  // With a foreign owner preset, EnableCore must throw before calling copy, and DisconnectCore
  // must leave that owner in place.
  r.CurrentOwner = "Another app"; copied=false; bool refused=false; try { BrowserConnection.EnableCore(r, delegate { copied=true; }, "unused"); } catch(InvalidOperationException) { refused=true; } BrowserConnection.DisconnectCore(r); Assert(refused && !copied && r.Owner == "Another app", "Do not replace or remove another app's handler");
  // Fail makes Write throw after it sets the owner. Because the owner was null beforehand,
  // EnableCore must delete it before rethrowing.
  r.CurrentOwner = null; r.Fail = true; try { BrowserConnection.EnableCore(r, delegate { }, "unused"); } catch (IOException) { } Assert(r.Owner == null, "Rollback incomplete new connection");
  using (Form target = new Form { Text = "Synthetic Halo opacity test" }) {
   IntPtr h = target.Handle; long original = Native.Style(h); Assert((original & Native.Layered) == 0, "Test window must start non-layered.");
   Snapshot s = Snapshot.Capture(h); s.Apply(50);
   uint color; byte alpha; uint flags; Assert(Native.GetLayeredWindowAttributes(h, out color, out alpha, out flags) && alpha == 128, "50% alpha");
   // Flips an unrelated style bit after Apply, then restores twice. The repeat must be harmless,
   // and only the layered bit that Apply added may be cleared.
   Native.Style(h, Native.Style(h) ^ 0x80); s.Restore(); s.Restore();
   Assert((Native.Style(h) & Native.Layered) == 0, "Remove only added layered bit");
   Assert((Native.Style(h) & 0x80) == ((original ^ 0x80) & 0x80), "Preserve unrelated changes");
   Assert(Native.GetProp(h, Native.OwnerProperty) == IntPtr.Zero, "Remove owner marker");
   // The window starts layered with a colour key, alpha 170 and both flags, and after Apply(30)
   // and Restore these exact values must return.
   Native.Style(h, original | Native.Layered); Native.Check(Native.SetLayeredWindowAttributes(h, 0xABCDEF, 170, Native.Alpha|1)); s = Snapshot.Capture(h); s.Apply(30); s.Restore();
   Assert(Native.GetLayeredWindowAttributes(h, out color, out alpha, out flags) && alpha == 170 && color == 0xABCDEF && flags == 3, "Restore prior alpha/key/flags");
   // Apply(29) must throw before it changes the style, so the window stays non-layered.
   Native.Style(h, original); s = Snapshot.Capture(h); bool invalid=false; try { s.Apply(29); } catch(ArgumentOutOfRangeException) { invalid=true; }
   Assert(invalid && (Native.Style(h)&Native.Layered)==0, "Reject invisible opacity before mutation"); s.Restore();
   // Recovery is disposed right after Apply, which abandons the modified window. The loop polls up
   // to 50 times at 50 ms, about 2.5 seconds, while pumping messages.
   using (Recovery rec = new Recovery()) { s = Snapshot.Capture(h); rec.Arm(s); s.Apply(40); }
   for (int i = 0; i < 50 && Native.GetProp(h, Native.OwnerProperty) != IntPtr.Zero; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
   Assert((Native.Style(h) & Native.Layered) == 0, "Watchdog restores abandoned target");
   Assert(Native.GetProp(h, Native.OwnerProperty) == IntPtr.Zero, "Watchdog removes marker");
   // Once the form is disposed, the snapshot must report a different window, and Restore on it
   // must not throw.
   s = Snapshot.Capture(h); target.Dispose(); Assert(!s.SameWindow(), "Closed target invalidation"); s.Restore();
  }
  File.WriteAllText(report, "PASS: synthetic Windows alpha, exact restoration, unrelated styles, bounds, recovery process, closed-window handling; mocked browser registration, ownership protection and rollback.\r\nNo actual registry connection, browser or PACS window was changed.");
  return 0;
 } catch (Exception ex) { File.WriteAllText(report, "FAIL: " + ex); return 1; }
}}}
