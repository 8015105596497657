/*
 * Installs, upgrades and removes one extension folder using a zip and a SHA-256 list embedded in
 * the executable, and undoes its own changes when a step fails. Install checks every zip entry
 * against the list and extracts into a hidden staging folder beside the target. It then moves each
 * existing copy into a timestamped backup and publishes the staged files. Last, it copies the
 * running executable to a maintenance path and writes an uninstall registry entry. A failure
 * deletes what was published, moves backups back in reverse and restores a snapshot of the
 * maintenance file and registry values. Setting TestRoot puts every path in one folder and skips
 * the registry, process and administrator checks, which SelfTest relies on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;

namespace CymeLia {
 public sealed class InstallEngine {
  /// <summary>
  /// Saved state for undoing registration: the maintenance executable's bytes (null when it did not
  /// exist), whether the uninstall key existed, and every value with its registry kind, so a
  /// restore writes each value back with the same type.
  /// </summary>
  private sealed class MaintenanceSnapshot { public byte[] Binary; public bool KeyExisted; public Dictionary<string, Tuple<object,RegistryValueKind>> Values = new Dictionary<string, Tuple<object,RegistryValueKind>>(); }
  private const string RegistryBase = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
  /// <summary>
  /// AllUsers selects machine-wide folders and HKLM instead of per-user folders and HKCU. A
  /// non-empty TestRoot moves every path under it and turns off the registry and environment
  /// checks.
  /// </summary>
  public bool AllUsers; public string TestRoot;
  /// <summary>
  /// Failure injection: Install throws once backups exist. The next flag makes Install or Uninstall
  /// throw after the registration change, so each rollback path can be exercised.
  /// </summary>
  public bool TestFailAfterBackup;
  public bool TestFailAfterRegistration;
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool CreateDirectoryW(string path, IntPtr securityAttributes);
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFileW(string path, uint access, FileShare share, IntPtr securityAttributes, uint disposition, uint flags, IntPtr template);
  public bool IsTest { get { return !String.IsNullOrEmpty(TestRoot); } }
  public string ExtensionRoot { get { return IsTest ? Path.Combine(TestRoot,"Adobe","CEP","extensions") : Path.Combine(Environment.GetFolderPath(AllUsers ? Environment.SpecialFolder.CommonProgramFiles : Environment.SpecialFolder.ApplicationData),"Adobe","CEP","extensions"); } }
  public string Target { get { return Path.Combine(ExtensionRoot,"com.textmotion.lite.ae"); } }
  public string DataRoot { get { return IsTest ? Path.Combine(TestRoot,"WelriTo") : Path.Combine(Environment.GetFolderPath(AllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData),"WelriTo"); } }
  /// <summary>
  /// Install copies the running executable here, and the registry UninstallString and DisplayIcon
  /// point at this path.
  /// </summary>
  public string Maintenance { get { return Path.Combine(DataRoot,"Installers","com.textmotion.lite.ae","Setup.exe"); } }
  public string BackupRoot { get { return Path.Combine(DataRoot,"Backups","com.textmotion.lite.ae"); } }
  public static bool IsAdministrator { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }
  /// <summary>
  /// Throws instead of returning null, so callers can use the stream directly.
  /// </summary>
  public static Stream Resource(string name) { var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name); if(s==null) throw new InvalidDataException("Setup is incomplete: "+name); return s; }
  /// <summary>
  /// Lowercase hex without dashes: 32 digest bytes become 64 characters, which is the separator
  /// position Hashes requires.
  /// </summary>
  public static string Hash(Stream stream) { using(var hasher=SHA256.Create()) return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
  static string FileHash(string file){ using(var s=File.OpenRead(file)) return Hash(s); }
  /// <summary>
  /// Checks the full path and each ancestor up to the root. Parts that do not exist yet are
  /// skipped, so the check can run before a folder is created.
  /// </summary>
  static void NoLinks(string path){ var current=Path.GetFullPath(path); while(!String.IsNullOrEmpty(current)){ if(Directory.Exists(current)||File.Exists(current)){ var attrs=File.GetAttributes(current); if((attrs&FileAttributes.ReparsePoint)!=0) throw new IOException("A linked installation folder cannot be used. Choose a standard Adobe extension folder."); } current=Path.GetDirectoryName(current); } }
  /// <summary>
  /// Appending a separator to the parent means that "C:\ext\abc" is rejected as a child of
  /// "C:\ext\ab". The parent itself also fails the check.
  /// </summary>
  static void ChildOf(string path, string parent){ if(!Path.GetFullPath(path).StartsWith(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Setup refused an unexpected file path."); }
  /// <summary>
  /// Returns null when the manifest is missing or is not well-formed XML. With DTDs prohibited and
  /// no resolver, nothing outside the file is loaded.
  /// </summary>
  static string BundleId(string dir){ var manifest=Path.Combine(dir,"CSXS","manifest.xml"); if(!File.Exists(manifest))return null; try{ var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}; using(var reader=XmlReader.Create(manifest,settings)){ var doc=new XmlDocument{XmlResolver=null}; doc.Load(reader); return doc.DocumentElement.GetAttribute("ExtensionBundleId");}}catch(XmlException){return null;} }
  public List<string> ExistingCopies(){
   var roots=new List<string>{ExtensionRoot};
   // Outside TestRoot mode, the per-user and machine-wide roots are always scanned, whatever
   // AllUsers is, so copies in the other scope are found too.
   if(!IsTest) roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Adobe","CEP","extensions"));
   if(!IsTest) roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),"Adobe","CEP","extensions"));
   var x86=Environment.GetEnvironmentVariable("CommonProgramFiles(x86)"); if(!IsTest && !String.IsNullOrEmpty(x86)) roots.Add(Path.Combine(x86,"Adobe","CEP","extensions"));
   var result=new List<string>();
   // Roots are compared case-insensitively, so duplicates are scanned only once. Staging folders
   // are skipped. A matching copy that is a link makes the whole scan throw.
   foreach(var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)) if(Directory.Exists(root)) foreach(var d in Directory.GetDirectories(root)) if(!Path.GetFileName(d).StartsWith(".quantum-",StringComparison.OrdinalIgnoreCase) && BundleId(d)=="com.textmotion.lite.ae"){NoLinks(d);result.Add(d);}
   return result;
  }
  public void CheckReady(bool uninstall){
   NoLinks(ExtensionRoot); NoLinks(DataRoot);
   if(IsTest)return;
   if(Process.GetProcessesByName("AfterFX").Length>0)throw new IOException("Save your work and close After Effects, then try again.");
   if(AllUsers && !IsAdministrator)throw new UnauthorizedAccessException("Administrator access is needed for Everyone on this computer.");
   // A per-user install refuses when any copy lives outside its own root, such as a machine-wide
   // copy that it could not replace.
   if(!AllUsers && ExistingCopies().Any(p=>!p.StartsWith(ExtensionRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new IOException("This edition is already installed for everyone. Choose Everyone on this computer to update it without leaving duplicate copies.");
  }
  /// <summary>
  /// Each line is "hash|path", and the separator must sit at index 64, right after the SHA-256 hex
  /// digest. Paths are keys compared case-insensitively, and a repeated path makes Dictionary.Add
  /// throw.
  /// </summary>
  Dictionary<string,string> Hashes(){ var map=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); using(var reader=new StreamReader(Resource("hashes.txt"))){ string line; while((line=reader.ReadLine())!=null){ var sep=line.IndexOf('|'); if(sep!=64) throw new InvalidDataException("The file verification list is damaged."); map.Add(line.Substring(sep+1),line.Substring(0,sep)); }} return map; }
  /// <summary>
  /// Equal counts, plus each entry being unique and listed, mean the zip and the list name exactly
  /// the same files. Progress runs from 0 to 20: with 10 entries it reports 2, 4 and so on up to
  /// 20.
  /// </summary>
  public void VerifyPackage(Action<int,string> progress){ var hashes=Hashes(); using(var payload=Resource("payload.zip")) using(var zip=new ZipArchive(payload,ZipArchiveMode.Read)){ if(zip.Entries.Count!=hashes.Count)throw new InvalidDataException("The setup package is incomplete."); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); int n=0; foreach(var entry in zip.Entries){ string expected; if(!seen.Add(entry.FullName)||!hashes.TryGetValue(entry.FullName,out expected))throw new InvalidDataException("Unexpected setup file."); using(var input=entry.Open()) if(Hash(input)!=expected)throw new InvalidDataException("A setup file failed verification. Download the installer again."); progress((++n)*20/hashes.Count,"Verifying installation files…"); }} }
  /// <summary>
  /// Rejects drive or stream colons, rooted names and backslashes, and ChildOf catches ".."
  /// escapes. Each written file is hashed again from disk. Progress runs from 20 to 60, and the
  /// staged tree must carry the expected bundle id.
  /// </summary>
  void Extract(string stage,Action<int,string> progress){ var hashes=Hashes(); using(var payload=Resource("payload.zip")) using(var zip=new ZipArchive(payload,ZipArchiveMode.Read)){ int n=0; foreach(var entry in zip.Entries){ if(entry.FullName.IndexOf(':')>=0||entry.FullName.StartsWith("/")||entry.FullName.Contains("\\"))throw new InvalidDataException("Unexpected package path."); var target=Path.GetFullPath(Path.Combine(stage,entry.FullName.Replace('/',Path.DirectorySeparatorChar))); ChildOf(target,stage); Directory.CreateDirectory(Path.GetDirectoryName(target)); using(var input=entry.Open()) using(var output=File.Create(target)) input.CopyTo(output); if(FileHash(target)!=hashes[entry.FullName])throw new IOException("The copied file failed verification."); progress(20+(++n)*40/hashes.Count,"Preparing Quantum TextMotion Lite…"); }} if(BundleId(stage)!="com.textmotion.lite.ae")throw new InvalidDataException("This package belongs to a different product."); }
  /// <summary>
  /// Uses the low 16 bits of HResult as the error code. These denials allow the copy fallback in
  /// Publish and are ignored during stage cleanup.
  /// </summary>
  static bool RenameDenied(Exception error){ int code=error.HResult&0xffff; return error is UnauthorizedAccessException || (error is IOException && (code==5 || code==32 || code==33)); }
  /// <summary>
  /// Moves the staged payload to Target with a single rename, falling back to copying file by file
  /// when Windows denies the rename.
  /// </summary>
  void Publish(string payload,ref bool ownsTarget,Action<int,string> progress){
   try{ Directory.Move(payload,Target); ownsTarget=true; return; }
   catch(Exception error){ if(!RenameDenied(error)||!Directory.Exists(payload)||Directory.Exists(Target))throw; }
   // CreateDirectoryW fails if Target already exists, unlike Directory.CreateDirectory, so the
   // fallback only fills a folder it created itself.
   if(!CreateDirectoryW(Target,IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error(),"Windows could not create the extension folder: "+Target);
   // ownsTarget is set at once so that a partial copy is deleted on rollback. Preview data is
   // copied separately because the loop below copies only files named in the hash list.
   ownsTarget=true; CopyPreviewData(Path.Combine(payload,"previews"),Path.Combine(Target,"previews"));
   var hashes=Hashes(); int n=0;
   // OrderBy is stable and false sorts before true, so the manifest comes last and the other files
   // keep their list order.
   foreach(var pair in hashes.OrderBy(p=>String.Equals(p.Key,"CSXS/manifest.xml",StringComparison.OrdinalIgnoreCase))) {
     bool manifest=String.Equals(pair.Key,"CSXS/manifest.xml",StringComparison.OrdinalIgnoreCase);
     var relative=pair.Key.Replace('/',Path.DirectorySeparatorChar);
     var source=Path.GetFullPath(Path.Combine(payload,relative));
     var destination=Path.GetFullPath(Path.Combine(Target,relative));
     ChildOf(source,payload); ChildOf(destination,Target);
     Directory.CreateDirectory(Path.GetDirectoryName(destination));
     // Publish the required CSXS manifest last, so the extension only becomes discoverable after all assets are complete.
     string target=manifest ? destination+".pending" : destination;
     // Overwrite is false, so a file already at the destination throws rather than being replaced.
     File.Copy(source,target,false);
     if(FileHash(target)!=pair.Value)throw new IOException("The installed file failed verification: "+pair.Key);
     if(manifest) File.Move(target,destination);
     // Progress runs from 70 to 84: with 14 files it reports 71, 72 and so on up to 84.
     n++; progress(70+n*14/hashes.Count,"Finishing installation.");
  }
 }
  /// <summary>
  /// Refuses any folder outside ExtensionRoot or not named like a staging folder before deleting it
  /// recursively.
  /// </summary>
  void DeleteStage(string dir){ ChildOf(dir,ExtensionRoot); if(!Path.GetFileName(dir).StartsWith(".quantum-"))throw new IOException("Unexpected staging folder."); NoLinks(dir); if(Directory.Exists(dir))Directory.Delete(dir,true); }
  /// <summary>
  /// Merges recursively and never overwrites, so a file already at the destination wins. Links are
  /// rejected, and each output must stay inside its destination.
  /// </summary>
  static void CopyPreviewData(string source,string destination){ if(!Directory.Exists(source))return; NoLinks(source); Directory.CreateDirectory(destination); foreach(var file in Directory.GetFiles(source)){NoLinks(file); var output=Path.Combine(destination,Path.GetFileName(file)); ChildOf(output,destination); if(!File.Exists(output)) File.Copy(file,output);} foreach(var folder in Directory.GetDirectories(source)){NoLinks(folder); var output=Path.Combine(destination,Path.GetFileName(folder)); ChildOf(output,destination); CopyPreviewData(folder,output);} }
  RegistryKey RegistryRoot{get{return AllUsers?Registry.LocalMachine:Registry.CurrentUser;}}
  /// <summary>
  /// Reads the registry only outside TestRoot mode. Values are read unexpanded so that expandable
  /// strings are saved as written.
  /// </summary>
  MaintenanceSnapshot SnapshotMaintenance(){ NoLinks(Maintenance); var s=new MaintenanceSnapshot{Binary=File.Exists(Maintenance)?File.ReadAllBytes(Maintenance):null}; if(!IsTest){ using(var key=RegistryRoot.OpenSubKey(RegistryBase+"com.textmotion.lite.ae")) if(key!=null){ s.KeyExisted=true; foreach(var name in key.GetValueNames()) s.Values[name]=Tuple.Create(key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames),key.GetValueKind(name)); } } return s; }
  /// <summary>
  /// Restores the binary, or deletes a maintenance file that did not exist before. The key is
  /// removed if it did not exist; otherwise values added since the snapshot are deleted and each
  /// saved value is rewritten.
  /// </summary>
  void RestoreMaintenance(MaintenanceSnapshot saved){ NoLinks(Maintenance); if(saved.Binary!=null){ Directory.CreateDirectory(Path.GetDirectoryName(Maintenance)); File.WriteAllBytes(Maintenance,saved.Binary); } else if(File.Exists(Maintenance))File.Delete(Maintenance); if(IsTest)return; if(!saved.KeyExisted){ RegistryRoot.DeleteSubKeyTree(RegistryBase+"com.textmotion.lite.ae",false); return; } using(var key=RegistryRoot.CreateSubKey(RegistryBase+"com.textmotion.lite.ae")){ foreach(var name in key.GetValueNames()) if(!saved.Values.ContainsKey(name)) key.DeleteValue(name,false); foreach(var pair in saved.Values) key.SetValue(pair.Key,pair.Value.Item1,pair.Value.Item2); } }
  /// <summary>
  /// The uninstall command quotes the maintenance path and adds --all-users for a machine-wide
  /// install. EstimatedSize is written as a DWORD from Product.SizeKB.
  /// </summary>
  void Register(){ if(IsTest)return; using(var key=RegistryRoot.CreateSubKey(RegistryBase+"com.textmotion.lite.ae")){ key.SetValue("DisplayName","Quantum TextMotion Lite"); key.SetValue("DisplayVersion","1.0"); key.SetValue("Publisher","WelriTo"); key.SetValue("InstallLocation",Target); key.SetValue("DisplayIcon",Maintenance+",0"); key.SetValue("UninstallString","\""+Maintenance+"\" --uninstall"+(AllUsers?" --all-users":"")); key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord); key.SetValue("EstimatedSize",Product.SizeKB,RegistryValueKind.DWord); }}
  public string Install(Action<int,string> progress,CancellationToken cancel){
   // Readiness and verification run before anything is written. Cancellation is honoured only at
   // these fixed checkpoints.
   CheckReady(false); VerifyPackage(progress); cancel.ThrowIfCancellationRequested();
   // The stage sits inside ExtensionRoot so that Publish's Directory.Move stays within the same
   // parent folder. The ".quantum-" prefix keeps ExistingCopies from treating it as a copy.
   Directory.CreateDirectory(ExtensionRoot); var stage=Path.Combine(ExtensionRoot,".quantum-stage-"+Guid.NewGuid().ToString("N")); var payload=Path.Combine(stage,"payload");
   // moves pairs each original path with its backup path for rollback. finishing marks when
   // registration state may have changed.
   var moves=new List<Tuple<string,string>>(); bool ownsTarget=false,finishing=false; MaintenanceSnapshot savedMaintenance=null;
   try{
    Directory.CreateDirectory(payload); Extract(payload,progress); cancel.ThrowIfCancellationRequested();
    // Re-check immediately before changing the installation, and preserve an unrelated extension with the same final folder name.
    CheckReady(false);
    // An existing Target with another bundle id, or none, is left untouched.
    if(Directory.Exists(Target)&&BundleId(Target)!="com.textmotion.lite.ae")throw new IOException("The destination contains another product. Setup has not changed it.");
    // The snapshot is taken before anything moves. Previews from each old copy are merged into the
    // payload; payload files, and files from copies listed earlier, are not overwritten.
    savedMaintenance=SnapshotMaintenance(); var copies=ExistingCopies(); foreach(var d in copies) CopyPreviewData(Path.Combine(d,"previews"),Path.Combine(payload,"previews"));
    // Names look like "20240101-120000-<guid>". The GUID keeps two backups made in the same second
    // apart.
    foreach(var d in copies){ var backup=Path.Combine(BackupRoot,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")); ChildOf(backup,BackupRoot); Directory.CreateDirectory(BackupRoot); NoLinks(d); Directory.Move(d,backup); moves.Add(Tuple.Create(d,backup)); }
    progress(70,"Keeping a backup of your previous version…");
    if(TestFailAfterBackup)throw new IOException("Test rollback after backup.");
    Publish(payload,ref ownsTarget,progress); progress(85,"Finishing installation…");
    // From here on, the maintenance file and registry may change, so rollback must also restore
    // the snapshot.
    finishing=true;
    // Register only after the package publication has succeeded.
    Directory.CreateDirectory(Path.GetDirectoryName(Maintenance));
    string current=Assembly.GetExecutingAssembly().Location;
    // Skips the copy when the process is already running from the maintenance path.
    if(!String.Equals(current,Maintenance,StringComparison.OrdinalIgnoreCase))File.Copy(current,Maintenance,true);
    // Returns BackupRoot only when an old copy was backed up, and null on a fresh install.
    Register(); if(TestFailAfterRegistration)throw new IOException("Test rollback after registration."); progress(100,"Installation complete"); return moves.Count>0?BackupRoot:null;
   }catch{
    // Deletes Target only if this run created it, so a Target left in place by a failed check
    // survives.
    if(ownsTarget&&Directory.Exists(Target)){ ChildOf(Target,ExtensionRoot); NoLinks(Target); Directory.Delete(Target,true); }
    // Roll back in the reverse order in which backups were created.
    foreach(var move in moves.AsEnumerable().Reverse()) if(Directory.Exists(move.Item2)&&!Directory.Exists(move.Item1))Directory.Move(move.Item2,move.Item1);
    if(finishing) RestoreMaintenance(savedMaintenance);
    throw;
   }finally{ try{ if(Directory.Exists(stage))DeleteStage(stage);}catch(Exception cleanup) when(RenameDenied(cleanup)){} }
  }
  /// <summary>
  /// Moves every copy into an "uninstall-" backup instead of deleting it, so a failure can move
  /// them all back.
  /// </summary>
  public void Uninstall(Action<int,string> progress,CancellationToken cancel=default(CancellationToken)){
   CheckReady(true); var copies=ExistingCopies(); int n=0;
   var saved=SnapshotMaintenance(); var moves=new List<Tuple<string,string>>(); bool removedRegistration=false;
   try{
    // The bundle id is checked again just before each move. With 3 copies, progress reports 30, 60
    // and 90, and Math.Max avoids dividing by zero when there are no copies.
    foreach(var d in copies){ cancel.ThrowIfCancellationRequested(); ChildOf(d,Path.GetDirectoryName(d)); NoLinks(d); if(BundleId(d)!="com.textmotion.lite.ae")throw new IOException("The installation identity changed. No files were removed."); var backup=Path.Combine(BackupRoot,"uninstall-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(BackupRoot); Directory.Move(d,backup); moves.Add(Tuple.Create(d,backup)); progress((++n)*90/Math.Max(1,copies.Count),"Removing the extension…"); }
    // Set before the key is deleted, so a failure partway through registry or file removal still
    // restores the snapshot.
    removedRegistration=true;
    if(!IsTest)RegistryRoot.DeleteSubKeyTree(RegistryBase+"com.textmotion.lite.ae",false);
    // Leaves the maintenance executable in place when it is the running process.
    if(File.Exists(Maintenance)&&!String.Equals(Assembly.GetExecutingAssembly().Location,Maintenance,StringComparison.OrdinalIgnoreCase)){NoLinks(Maintenance);File.Delete(Maintenance);}
    if(TestFailAfterRegistration)throw new IOException("Test rollback after removal registration.");
    progress(100,"Uninstall complete");
   }catch{
    foreach(var move in moves.AsEnumerable().Reverse()) if(Directory.Exists(move.Item2)&&!Directory.Exists(move.Item1))Directory.Move(move.Item2,move.Item1);
    if(removedRegistration)RestoreMaintenance(saved);
    throw;
   }
  }
  /// <summary>
  /// Opens a handle on the staging payload folder at the 21% callback so that Publish's rename is
  /// denied and the copy fallback runs. At 71% it confirms the manifest is not yet visible in
  /// Target. In interrupt mode it then releases the handle and throws to force rollback; otherwise
  /// it releases the handle at 85%.
  /// </summary>
  static string TestLockedUpgrade(InstallEngine engine, bool interrupt){ SafeFileHandle held=null; bool observedFallback=false; try{ var result=engine.Install(delegate(int percent,string message){ if(percent==21 && held==null){ var stage=Directory.GetDirectories(engine.ExtensionRoot,".quantum-stage-*").Single(); held=CreateFileW(Path.Combine(stage,"payload"),1,FileShare.ReadWrite,IntPtr.Zero,3,0x02000000,IntPtr.Zero); if(held.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error()); } if(percent==71 && !observedFallback){ observedFallback=true; if(File.Exists(Path.Combine(engine.Target,"CSXS","manifest.xml"))) throw new Exception("CEP saw an incomplete extension."); if(interrupt){ held.Dispose(); throw new IOException("Test interrupted file publication."); } } if(percent==85 && held!=null) held.Dispose(); },CancellationToken.None); if(interrupt||!observedFallback)throw new Exception("Expected a Windows directory lock during publication."); return result; }finally{ if(held!=null)held.Dispose(); } }
  public static string SelfTest(string testRoot){
   // Uses a new folder as TestRoot, so no registry key or real extension folder is touched.
   var engine=new InstallEngine{TestRoot=Path.GetFullPath(testRoot)}; if(Directory.Exists(testRoot))throw new IOException("Self-test requires a new directory."); Directory.CreateDirectory(testRoot); Action<int,string> progress=(p,s)=>{}; engine.VerifyPackage(progress);
   engine.Install(progress,CancellationToken.None); if(BundleId(engine.Target)!="com.textmotion.lite.ae")throw new Exception("Install failed.");
   var savedPreview=Path.Combine(engine.Target,"previews","preview-123-1","frame-000.png"); Directory.CreateDirectory(Path.GetDirectoryName(savedPreview)); File.WriteAllText(savedPreview,"saved-preview");
   File.WriteAllText(Path.Combine(engine.Target,"upgrade-marker.txt"),"original");
   // Fails after backup and expects the marker in the old install to come back.
   engine.TestFailAfterBackup=true; try{ engine.Install(progress,CancellationToken.None); throw new Exception("Failure injection did not run."); }catch(IOException failure){ if(!failure.Message.StartsWith("Test rollback"))throw; }
   if(!File.Exists(Path.Combine(engine.Target,"upgrade-marker.txt")))throw new Exception("Rollback lost the old install.");
   // A later failure must also restore the side effects created after backup.
   engine.TestFailAfterBackup=false; File.WriteAllText(engine.Maintenance,"previous maintenance binary");
   engine.TestFailAfterRegistration=true; try{ engine.Install(progress,CancellationToken.None); throw new Exception("Finalization failure injection did not run."); }catch(IOException failure){ if(!failure.Message.StartsWith("Test rollback"))throw; }
   if(!File.Exists(Path.Combine(engine.Target,"upgrade-marker.txt")) || File.ReadAllText(engine.Maintenance)!="previous maintenance binary")throw new Exception("Finalization rollback lost the old state.");
   engine.TestFailAfterRegistration=false;
   // An interrupted fallback publication must restore the old install, its saved preview and the
   // maintenance file.
   try{ TestLockedUpgrade(engine,true); }catch(IOException failure){ if(failure.Message!="Test interrupted file publication.")throw; }
   if(!File.Exists(Path.Combine(engine.Target,"upgrade-marker.txt")) || File.ReadAllText(savedPreview)!="saved-preview" || File.ReadAllText(engine.Maintenance)!="previous maintenance binary") throw new Exception("Interrupted file publication failed to restore the old installation.");
   // A successful locked upgrade must return a backup root, replace the old files and carry the
   // saved preview forward.
   var lockedRoot=TestLockedUpgrade(engine,false); if(lockedRoot==null||File.Exists(Path.Combine(engine.Target,"upgrade-marker.txt")))throw new Exception("Upgrade failed.");
   if(File.ReadAllText(savedPreview)!="saved-preview") throw new Exception("Upgrade lost saved preview data.");
   // A failure after removal must bring back the install and the exact maintenance bytes.
   engine.TestFailAfterRegistration=true; var beforeFinalization=FileHash(engine.Maintenance); try{ engine.Uninstall(progress); throw new Exception("Removal failure injection did not run."); }catch(IOException failure){ if(!failure.Message.StartsWith("Test rollback"))throw; }
   if(!Directory.Exists(engine.Target)||FileHash(engine.Maintenance)!=beforeFinalization)throw new Exception("Removal rollback lost the installed state.");
   engine.TestFailAfterRegistration=false;
   engine.Uninstall(progress); if(Directory.Exists(engine.Target)||File.Exists(engine.Maintenance))throw new Exception("Uninstall failed.");
   // Cancellation before change must leave installed state intact.
   engine.Install(progress,CancellationToken.None); var manifestHash=FileHash(Path.Combine(engine.Target,"CSXS","manifest.xml"));
   // A token cancelled in advance makes Install throw at its first checkpoint, after verification
   // but before staging, so the manifest hash must stay the same.
   var cancel=new CancellationToken(true); try{ engine.Install(progress,cancel); }catch(OperationCanceledException){}
   if(FileHash(Path.Combine(engine.Target,"CSXS","manifest.xml"))!=manifestHash)throw new Exception("Cancellation changed the install.");
   // An unrelated extension in the shared root must survive uninstall.
   var unrelated=Path.Combine(engine.ExtensionRoot,"unrelated.plugin"); Directory.CreateDirectory(unrelated); File.WriteAllText(Path.Combine(unrelated,"keep.txt"),"keep");
   engine.Uninstall(progress); if(!File.Exists(Path.Combine(unrelated,"keep.txt")))throw new Exception("Unrelated extension changed.");
   return "PASS: Windows directory-lock upgrade, interrupted publication rollback, last-file manifest publication, embedded payload hashes, fresh install, upgrade backup, injected backup/finalization/removal failure rollback, maintenance binary restoration, cancellation, uninstall and unrelated extension preservation. All operations used the isolated self-test directory; Windows registry and UAC were not exercised.";
  }
 }
}
