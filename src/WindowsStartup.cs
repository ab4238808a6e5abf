/*
 * Turns launch-at-sign-in on or off for one executable and profile pair. It uses a shortcut in the
 * Startup folder and removes a matching value under the current user's Run registry key. Shortcuts
 * are created and read through the WScript.Shell COM object with late-bound reflection calls, and
 * every COM object is released in a finally block. Enabled accepts either a shortcut with a
 * matching target and arguments or a Run value equal to the legacy command. SetEnabled refuses to
 * change entries that belong to another installation or profile. StartupDiagnostics appends
 * timestamped lines to a log and ignores write failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace SelnoLia {
 sealed class WindowsStartup {
  const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run",ValueName="SelnoLia";readonly string executable,profile,folder,runKey;
  internal string ShortcutPath { get { return Path.Combine(folder,"DravoNia.lnk"); } }
  /// <summary>
  /// Both paths are made absolute so that they compare equal to what the shortcut and registry
  /// store. Folder and runKey default to the user's Startup folder and the Run key, but callers can
  /// override them.
  /// </summary>
  internal WindowsStartup(string executable,string profile,string folder=null,string runKey=null){this.executable=Path.GetFullPath(executable);this.profile=Path.GetFullPath(profile);this.folder=folder??Environment.GetFolderPath(Environment.SpecialFolder.Startup);this.runKey=runKey??RunKey;}
  internal static string Arguments(string profile){return "--tray --data "+RcloneTransport.Quote(Path.GetFullPath(profile));}
  string LegacyCommand{get{return RcloneTransport.Quote(executable)+" "+Arguments(profile);}}
  string LegacyValue(){using(RegistryKey key=Registry.CurrentUser.OpenSubKey(runKey)){return key==null?null:key.GetValue(ValueName,null) as string;}}
  /// <summary>
  /// Both checks compare case-insensitively, so a difference only in letter case still counts as
  /// enabled.
  /// </summary>
  internal bool Enabled{get{return MatchesShortcut()||string.Equals(LegacyValue(),LegacyCommand,StringComparison.OrdinalIgnoreCase);}}
  static object Call(object obj,string name,BindingFlags flags,params object[] args){return obj.GetType().InvokeMember(name,flags,null,obj,args);}
  static object OpenShell(){return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));}
  static void Release(object obj){if(obj!=null&&System.Runtime.InteropServices.Marshal.IsComObject(obj))System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);}
  /// <summary>
  /// A shortcut that is a reparse point is never treated as a match. CreateShortcut on an existing
  /// path loads that file, so the target and arguments read back are the ones saved on disk.
  /// </summary>
  internal bool MatchesShortcut(){if(!File.Exists(ShortcutPath)||(File.GetAttributes(ShortcutPath)&FileAttributes.ReparsePoint)!=0)return false;object shell=null,shortcut=null;try{shell=OpenShell();shortcut=Call(shell,"CreateShortcut",BindingFlags.InvokeMethod,ShortcutPath);return string.Equals((string)Call(shortcut,"TargetPath",BindingFlags.GetProperty),executable,StringComparison.OrdinalIgnoreCase)&&string.Equals((string)Call(shortcut,"Arguments",BindingFlags.GetProperty),Arguments(profile),StringComparison.OrdinalIgnoreCase);}finally{Release(shortcut);Release(shell);}}
  /// <summary>
  /// Both ownership checks run before anything is changed, so a foreign shortcut or Run value makes
  /// the call throw and leaves everything untouched.
  /// </summary>
  internal void SetEnabled(bool enabled){bool had=File.Exists(ShortcutPath);if(had&&!MatchesShortcut())throw new IOException("Zástupce DravoNia při spuštění patří jiné instalaci nebo profilu. Nebyl změněn.");string legacy=LegacyValue();if(legacy!=null&&!string.Equals(legacy,LegacyCommand,StringComparison.OrdinalIgnoreCase))throw new IOException("Původní automatické spuštění používá jinou instalaci nebo profil. Nebylo změněno.");
   // The shortcut is saved under a random temporary name in the Startup folder's parent, and only
   // then replaces or moves into place. A failed save therefore leaves the old shortcut intact.
   // The COM objects are released before the file is swapped. The finally block deletes any
   // leftover temporary file.
   if(enabled){if(!File.Exists(executable))throw new FileNotFoundException("Aplikace pro automatické spuštění neexistuje.",executable);Directory.CreateDirectory(folder);Directory.CreateDirectory(profile);string temporary=Path.Combine(Path.GetDirectoryName(folder),".talnorex-startup-"+Guid.NewGuid().ToString("N")+".lnk");object shell=null,shortcut=null;try{shell=OpenShell();shortcut=Call(shell,"CreateShortcut",BindingFlags.InvokeMethod,temporary);Call(shortcut,"TargetPath",BindingFlags.SetProperty,executable);Call(shortcut,"Arguments",BindingFlags.SetProperty,Arguments(profile));Call(shortcut,"WorkingDirectory",BindingFlags.SetProperty,Path.GetDirectoryName(executable));Call(shortcut,"Description",BindingFlags.SetProperty,"DravoNia – automatické spuštění na pozadí");Call(shortcut,"WindowStyle",BindingFlags.SetProperty,7);Call(shortcut,"IconLocation",BindingFlags.SetProperty,executable+",0");Call(shortcut,"Save",BindingFlags.InvokeMethod);Release(shortcut);shortcut=null;Release(shell);shell=null;if(had)File.Replace(temporary,ShortcutPath,null);else File.Move(temporary,ShortcutPath);if(!MatchesShortcut())throw new IOException("Automatické spuštění se nepodařilo ověřit. Původní nastavení zůstalo zachováno.");}finally{Release(shortcut);Release(shell);if(File.Exists(temporary))File.Delete(temporary);}}else if(had)File.Delete(ShortcutPath);
    // The Run value is removed after both enabling and disabling. Execution reaches here only when
    // that value matched the legacy command.
    if(legacy!=null)using(RegistryKey key=Registry.CurrentUser.OpenSubKey(runKey,true))key.DeleteValue(ValueName,false);}
  /// <summary>
  /// Migrates only a Run value equal to this instance's command. It returns false, changing
  /// nothing, when the StartupApproved entry's first byte is 3 or 7. It returns true only after
  /// SetEnabled(true) has succeeded.
  /// </summary>
  internal bool MigrateLegacy(){if(!string.Equals(LegacyValue(),LegacyCommand,StringComparison.OrdinalIgnoreCase))return false;using(RegistryKey approved=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run")){var value=approved==null?null:approved.GetValue(ValueName,null) as byte[];if(value!=null&&value.Length>0&&(value[0]==3||value[0]==7))return false;}SetEnabled(true);return true;}
 }
 /// <summary>
 /// Each line is the local time in round-trip format, the process id, and the message. IOException
 /// and UnauthorizedAccessException are swallowed, but other exceptions still propagate.
 /// </summary>
 static class StartupDiagnostics { internal static void Write(string root,string message){try{Directory.CreateDirectory(root);File.AppendAllText(Path.Combine(root,"startup.log"),DateTime.Now.ToString("o")+" PID "+Process.GetCurrentProcess().Id+" "+message+Environment.NewLine);}catch(IOException){}catch(UnauthorizedAccessException){}} }
}
