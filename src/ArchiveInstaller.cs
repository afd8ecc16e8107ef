using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace JalmeRex {
 /// <summary>
 /// Unpacks beside the target first and swaps folders only at the end, so a failure or a
 /// cancellation before the swap leaves the old installation as it was.
 /// </summary>
 internal static class ArchiveInstaller {
  // Install leaves this mark, holding the version, so a folder without it is foreign.
  const string Mark="GalbeNor.install";
  public static bool IsOwned(string root){ return File.Exists(Guard.IO(Path.Combine(root,Mark))); }
  public static void Install(string zip, string target, string self, CancellationToken token, IProgress<InstallProgress> progress, Action<string> checkpoint){
    // Both work folders start with "GalbeNor" and lie beside the target, which is what
    // DeleteCreatedTree needs to remove them.
    string parent=Path.GetDirectoryName(Guard.Full(target)), id=Guid.NewGuid().ToString("N");
    string fresh=Path.Combine(parent,"GalbeNor-new-"+id), backup=Path.Combine(parent,"GalbeNor-old-"+id); bool moved=false;
    Directory.CreateDirectory(Guard.IO(fresh));
    try{
      using(ZipArchive archive=ZipFile.OpenRead(Guard.IO(zip))){
        int done=0;
        foreach(ZipArchiveEntry entry in archive.Entries){
          // Within refuses an entry such as ../x or an absolute path before anything is written.
          token.ThrowIfCancellationRequested(); string destination=Path.Combine(fresh,entry.FullName); Guard.Within(destination,fresh);
          if(entry.Name.Length==0) Directory.CreateDirectory(Guard.IO(destination));
          else{ Directory.CreateDirectory(Guard.IO(Path.GetDirectoryName(destination))); entry.ExtractToFile(Guard.IO(destination)); }
          done++; if(progress!=null) progress.Report(new InstallProgress(72+done*28/archive.Entries.Count,"Installation des fichiers…"));
        }
      }
      File.Copy(Guard.IO(self),Guard.IO(Path.Combine(fresh,"Uninstall.exe"))); File.WriteAllText(Guard.IO(Path.Combine(fresh,Mark)),InstallerConfig.Version);
      token.ThrowIfCancellationRequested(); checkpoint("before_commit");
      if(Directory.Exists(Guard.IO(target))){ Directory.Move(Guard.IO(target),Guard.IO(backup)); moved=true; }
      try{ Directory.Move(Guard.IO(fresh),Guard.IO(target)); } catch{ if(moved) Directory.Move(Guard.IO(backup),Guard.IO(target)); throw; }
    } catch{ try{ Guard.DeleteCreatedTree(fresh,parent,"GalbeNor"); } catch{} throw; }
    // The new version is in place: a backup that can't be removed is only left behind.
    if(moved){ try{ Guard.DeleteCreatedTree(backup,parent,"GalbeNor"); } catch{} }
  }
 }
}
