/*
 * Adds or removes a per-user URL protocol whose open command runs a copy of this executable with
 * --from-website. Enable copies the running executable into the local application data folder,
 * unless it already runs from there, and then registers that path. The Core methods take an
 * IProtocolRegistration, so the same ownership rules run against the registry or a test double.
 */
using System; using System.IO; using System.Windows.Forms; using Microsoft.Win32;
namespace HaloOpacity {
static class BrowserConnection {
const string RegistryPath = @"Software\Classes\velvito-transparency", Owner = "VelviTo.Transparency.v1";
internal static bool Enabled() { return new WindowsRegistration().Owner == Owner; }
internal static void Enable() { string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelviTo", "Transparency"), dest = Path.Combine(folder, "Halo-Transparency.exe"); EnableCore(new WindowsRegistration(), delegate { Directory.CreateDirectory(folder); if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, dest, true); }, dest); }
internal static void EnableCore(IProtocolRegistration registration, Action copy, string destination) {
 // Owner is null only when the key is absent. A key without HaloOwner yields an empty string and
 // is refused like any foreign owner, before anything is copied.
 string existing = registration.Owner; if (existing != null && existing != Owner) throw new InvalidOperationException("This browser connection belongs to another application. It was not changed.");
 copy();
 // The path is quoted so spaces stay in one argument. Rollback happens only if no registration
 // existed before, and the error is rethrown.
 try { registration.Write("\"" + destination + "\" --from-website"); } catch { if (existing == null) DisconnectCore(registration); throw; }
}
internal static void Disconnect() { DisconnectCore(new WindowsRegistration()); }
internal static void DisconnectCore(IProtocolRegistration registration) { if (registration.Owner == Owner) registration.Delete(); }
sealed class WindowsRegistration : IProtocolRegistration {
 public string Owner { get { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) { return key == null ? null : (string)key.GetValue("HaloOwner", ""); } } }
 /// <summary>
 /// HaloOwner is written first, so a partly written key is still recognised as ours and can be
 /// removed.
 /// </summary>
 public void Write(string command) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) { key.SetValue("HaloOwner", BrowserConnection.Owner); key.SetValue("", "URL:VelviTo Transparency"); key.SetValue("URL Protocol", ""); using (RegistryKey ck = key.CreateSubKey(@"shell\open\command")) ck.SetValue("", command); } }
 /// <summary>
 /// Rechecks ownership, then removes the whole tree. The false argument means a missing key does
 /// not throw.
 /// </summary>
 public void Delete() { if (Owner == BrowserConnection.Owner) Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false); }
}}
internal interface IProtocolRegistration { string Owner { get; } void Write(string command); void Delete(); }
}
