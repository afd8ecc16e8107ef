/*
 * Exercises ArchiveInstaller.Install and IsOwned inside a temp folder made for each test, which
 * holds the target, a fake installer file and every generated zip. Zip writes archives whose
 * entries hold "content of <name>", Install records the checkpoint names it receives, and Beside
 * lists the folder so a test can prove that no work folder was left beside the target. Dispose
 * deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace JalmeRex.Tests {
 public class ArchiveInstallerTests : IDisposable {
  /// <summary>
  /// The GUID gives each test its own folder, because xUnit builds a new instance for every test.
  /// </summary>
  readonly string parent=Path.Combine(Path.GetTempPath(),"GalbeNor-test-"+Guid.NewGuid().ToString("N"));
  readonly string target, self;
  /// <summary>
  /// The target lies directly in parent, so the installer's work folders are created there too and
  /// Beside sees them.
  /// </summary>
  public ArchiveInstallerTests(){ target=Path.Combine(parent,"GalbeNor"); self=Path.Combine(parent,"setup.exe"); Directory.CreateDirectory(parent); File.WriteAllText(self,"installer bytes"); }
  public void Dispose(){ Directory.Delete(parent,true); }
  string Zip(params string[] names){
    string zip=Path.Combine(parent,Guid.NewGuid().ToString("N")+".zip");
    using(ZipArchive archive=ZipFile.Open(zip,ZipArchiveMode.Create)) foreach(string name in names) using(var writer=new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("content of "+name);
    return zip;
  }
  /// <summary>
  /// Progress is null, so no report is made, and seen.Add collects each checkpoint name in the
  /// order it is passed.
  /// </summary>
  List<string> Install(string zip, CancellationToken token){ var seen=new List<string>(); ArchiveInstaller.Install(zip,target,self,token,null,seen.Add); return seen; }
  string[] Beside(){ return Directory.GetFileSystemEntries(parent).Select(Path.GetFileName).OrderBy(n=>n).ToArray(); }

  [Fact]
  public void InstallsFreshThenUpdatesAnOwnedInstall(){
    // The temp folder has no install mark, so it is not owned.
    Assert.False(ArchiveInstaller.IsOwned(parent));
    Assert.Equal(new[]{"before_commit"},Install(Zip("GalbeNor.exe","data/old.txt"),CancellationToken.None));
    Assert.Equal("content of data/old.txt",File.ReadAllText(Path.Combine(target,"data","old.txt")));
    Assert.Equal("installer bytes",File.ReadAllText(Path.Combine(target,"Uninstall.exe")));
    Assert.True(ArchiveInstaller.IsOwned(target));
    // Before the second run the folder holds setup.exe, the first zip and GalbeNor; the second zip
    // adds one entry, which gives the +1 below.
    string[] before=Beside(); Install(Zip("GalbeNor.exe","data/new.txt"),CancellationToken.None);
    // old.txt is gone, so the folder was replaced, not merged.
    Assert.True(File.Exists(Path.Combine(target,"data","new.txt"))); Assert.False(File.Exists(Path.Combine(target,"data","old.txt")));
    Assert.Equal(before.Length+1,Beside().Length); Assert.DoesNotContain(Beside(),n=>n.StartsWith("GalbeNor-"));
  }
  [Fact]
  public void EscapingEntryOrCancellationLeavesTheOldInstall(){
    // Both zips are made before the listing, so any later change to it can only come from the
    // installs.
    Install(Zip("GalbeNor.exe"),CancellationToken.None); string evil=Zip("GalbeNor.exe","../evil.txt"), good=Zip("GalbeNor.exe","more.txt"); string[] before=Beside();
    Assert.Throws<IOException>(()=>Install(evil,CancellationToken.None));
    // The token is already cancelled, so Install stops before it writes the first entry.
    Assert.Throws<OperationCanceledException>(()=>Install(good,new CancellationToken(true)));
    // An equal listing shows that both failed runs removed their work folders.
    Assert.Equal(before,Beside()); Assert.False(File.Exists(Path.Combine(target,"more.txt"))); Assert.True(ArchiveInstaller.IsOwned(target));
  }
 }
}
