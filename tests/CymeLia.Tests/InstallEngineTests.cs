/*
 * Each test gets a fresh InstallEngine whose TestRoot is a unique temp folder, deleted recursively
 * in Dispose, so tests share no files. OldCopy plants a prior install under ExtensionRoot: a
 * manifest with this product's bundle id, a marker file and a saved preview, so tests can tell old
 * content from the new package. The tests cover package verification, install, uninstall,
 * upgrading a copy in another folder name, injected failures, cancellation and a target owned by
 * another product. After each failure they check that the old copy and the Maintenance file
 * survive and that no .quantum-* folders remain.
 */
using System;
using System.IO;
using System.Threading;
using CymeLia;
using Xunit;

// InstallEngine's jobs in its test mode: every path lies under a new temp folder (TestRoot).
public class InstallEngineTests : IDisposable
{
 /// <summary>
 /// Progress callback that drops both the percent and the message.
 /// </summary>
 static readonly Action<int,string> Ignore = delegate { };
 /// <summary>
 /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own root.
 /// </summary>
 readonly InstallEngine engine = new InstallEngine { TestRoot = Path.Combine(Path.GetTempPath(), "cymelia-" + Guid.NewGuid().ToString("N")) };

 /// <summary>
 /// Deletes only if something was created, since some tests may fail before writing anything.
 /// </summary>
 public void Dispose() { if (Directory.Exists(engine.TestRoot)) Directory.Delete(engine.TestRoot, true); }

 /// <summary>A copy of this product under folder name, with a marker file and a saved preview.</summary>
 string OldCopy(string name) {
  var dir = Path.Combine(engine.ExtensionRoot, name);
  Directory.CreateDirectory(Path.Combine(dir, "CSXS")); Directory.CreateDirectory(Path.Combine(dir, "previews", "saved"));
  File.WriteAllText(Path.Combine(dir, "CSXS", "manifest.xml"), "<ExtensionManifest ExtensionBundleId='com.textmotion.lite.ae'/>");
  File.WriteAllText(Path.Combine(dir, "marker.txt"), "old");
  File.WriteAllText(Path.Combine(dir, "previews", "saved", "frame.png"), "preview");
  return dir;
 }

 [Fact]
 public void VerifyPackageChecksEveryEntryAgainstItsHash() {
  int last = 0, reports = 0;
  // The test fixes that VerifyPackage reports exactly twice and that its last report is 20.
  engine.VerifyPackage((percent, message) => { last = percent; reports++; });
  Assert.Equal(20, last);
  Assert.Equal(2, reports);
  using (var logo = InstallEngine.Resource("logo.png")) Assert.True(logo.Length > 0);
 }

 [Fact]
 public void InstallPublishesThePackageAndTheMaintenanceCopy() {
  int last = 0;
  Assert.Null(engine.Install((percent, message) => last = percent, CancellationToken.None));
  Assert.Equal(100, last);
  Assert.Contains("com.textmotion.lite.ae", File.ReadAllText(Path.Combine(engine.Target, "CSXS", "manifest.xml")));
  // The published target holds exactly two files, the manifest among them.
  Assert.Equal(2, Directory.GetFiles(engine.Target, "*", SearchOption.AllDirectories).Length);
  Assert.True(File.Exists(engine.Maintenance));
  // Folders matching .quantum-* must not be left behind after a successful install.
  Assert.Empty(Directory.GetDirectories(engine.ExtensionRoot, ".quantum-*"));
 }

 [Fact]
 public void UninstallRemovesTheProductAndKeepsAnUnrelatedExtension() {
  engine.Install(Ignore, CancellationToken.None);
  // A sibling extension folder under ExtensionRoot that uninstall must not touch.
  var unrelated = Path.Combine(engine.ExtensionRoot, "unrelated.plugin"); Directory.CreateDirectory(unrelated); File.WriteAllText(Path.Combine(unrelated, "keep.txt"), "keep");
  engine.Uninstall(Ignore);
  Assert.False(Directory.Exists(engine.Target));
  Assert.False(File.Exists(engine.Maintenance));
  Assert.Equal("keep", File.ReadAllText(Path.Combine(unrelated, "keep.txt")));
 }

 [Fact]
 public void UpgradeBacksUpARenamedCopyAndKeepsItsPreviews() {
  // The old copy sits under a folder named "renamed", yet Install still finds it, moves it to a
  // backup and removes the folder.
  var old = OldCopy("renamed");
  Assert.Equal(engine.BackupRoot, engine.Install(Ignore, CancellationToken.None));
  Assert.False(Directory.Exists(old));
  // Saved previews are carried into the new target, but other old files such as marker.txt are
  // not.
  Assert.Equal("preview", File.ReadAllText(Path.Combine(engine.Target, "previews", "saved", "frame.png")));
  Assert.False(File.Exists(Path.Combine(engine.Target, "marker.txt")));
  // Exactly one backup folder is expected, and it holds the old copy's files.
  var backup = Assert.Single(Directory.GetDirectories(engine.BackupRoot));
  Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "marker.txt")));
 }

 [Theory]
 [InlineData(true, false)]
 [InlineData(false, true)]
 public void InjectedInstallFailureRestoresTheOldCopyAndMaintenance(bool afterBackup, bool afterRegistration) {
  var old = OldCopy("com.textmotion.lite.ae");
  // A previous Maintenance file whose content must come back after the rollback.
  Directory.CreateDirectory(Path.GetDirectoryName(engine.Maintenance)); File.WriteAllText(engine.Maintenance, "previous");
  engine.TestFailAfterBackup = afterBackup; engine.TestFailAfterRegistration = afterRegistration;
  Assert.StartsWith("Test rollback", Assert.Throws<IOException>(() => engine.Install(Ignore, CancellationToken.None)).Message);
  Assert.Equal("old", File.ReadAllText(Path.Combine(old, "marker.txt")));
  Assert.Equal("previous", File.ReadAllText(engine.Maintenance));
  Assert.Empty(Directory.GetDirectories(engine.ExtensionRoot, ".quantum-*"));
 }

 [Fact]
 public void CancelledInstallChangesNothing() {
  var old = OldCopy("com.textmotion.lite.ae");
  // An already-cancelled token must stop Install before it makes a backup or writes Maintenance;
  // ThrowsAny also accepts derived cancellation exceptions.
  Assert.ThrowsAny<OperationCanceledException>(() => engine.Install(Ignore, new CancellationToken(true)));
  Assert.Equal("old", File.ReadAllText(Path.Combine(old, "marker.txt")));
  Assert.False(Directory.Exists(engine.BackupRoot));
  Assert.False(File.Exists(engine.Maintenance));
 }

 [Fact]
 public void TargetHoldingAnotherProductIsRefused() {
  Directory.CreateDirectory(Path.Combine(engine.Target, "CSXS"));
  File.WriteAllText(Path.Combine(engine.Target, "CSXS", "manifest.xml"), "<ExtensionManifest ExtensionBundleId='com.other.product'/>");
  // The refusal must leave the foreign manifest as the only file and create no backup.
  Assert.Equal("The destination contains another product. Setup has not changed it.", Assert.Throws<IOException>(() => engine.Install(Ignore, CancellationToken.None)).Message);
  Assert.Single(Directory.GetFiles(engine.Target, "*", SearchOption.AllDirectories));
  Assert.False(Directory.Exists(engine.BackupRoot));
 }

 [Fact]
 public void InjectedUninstallFailureRestoresTheInstall() {
  engine.Install(Ignore, CancellationToken.None);
  // Byte snapshot of the installed Maintenance file, compared after the failed uninstall.
  var maintenance = File.ReadAllBytes(engine.Maintenance);
  engine.TestFailAfterRegistration = true;
  Assert.StartsWith("Test rollback", Assert.Throws<IOException>(() => engine.Uninstall(Ignore)).Message);
  Assert.True(File.Exists(Path.Combine(engine.Target, "CSXS", "manifest.xml")));
  Assert.Equal(maintenance, File.ReadAllBytes(engine.Maintenance));
 }
}
