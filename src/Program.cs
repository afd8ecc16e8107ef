/*
 * Entry point. It refuses 32-bit Windows, then either shows the setup window or, with the single
 * argument --uninstall, runs a two-phase uninstall. The installed Uninstall.exe copies itself to a
 * fresh temp folder, starts that copy with --uninstall and exits. The copy checks where it runs
 * and that its hash matches the installed file, takes the same per-user mutex as setup, asks for
 * confirmation and calls WindowsIntegration.Uninstall. Every exception ends up in Main's catch,
 * which shows its message and returns 1.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace JalmeRex {
 internal static class Program {
  [STAThread]
  static int Main(string[] args){
    Guard.EnableLongPaths();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try{
      if(!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("GalbeNor nécessite Windows 64 bits.");
      // Only the exact single argument selects uninstall. Because this call sits inside the try,
      // its exceptions also become message boxes.
      if(args.Length==1 && args[0]=="--uninstall") return Uninstall();
      if(args.Length!=0) throw new InvalidOperationException("Cette application se lance sans paramètres.");
      // The name carries the user's SID (see UserId), and Uninstall uses the same name, so installing and
      // uninstalling cannot overlap for one user.
      bool created; using(Mutex mutex=new Mutex(true,@"Local\GalbeNorInstaller-"+UserId(),out created)) {
        // When the mutex already existed it is not owned here, so returning before the finally
        // skips a ReleaseMutex that would throw.
        if(!created){ MessageBox.Show("Un installateur GalbeNor est déjà ouvert.","GalbeNor",MessageBoxButtons.OK,MessageBoxIcon.Information); return 1; }
        try{ Application.Run(new SetupForm()); } finally{ mutex.ReleaseMutex(); }
      }
      return 0;
    } catch(Exception ex){ MessageBox.Show(ex.Message,"GalbeNor — installation",MessageBoxButtons.OK,MessageBoxIcon.Error); return 1; }
  }
  /// <summary>
  /// The user's SID, or under Mono, which lacks WindowsIdentity.User, the user's name.
  /// </summary>
  static string UserId(){ try{ return WindowsIdentity.GetCurrent().User.Value; } catch(NotImplementedException){ return Environment.UserName; } }
  static int Uninstall(){
    // Which phase runs is decided by comparing full paths without regard to case.
    string root=WindowsIntegration.InstallPath; string installed=System.IO.Path.Combine(root,"Uninstall.exe"); string current=Guard.Full(Application.ExecutablePath);
    if(string.Equals(current,Guard.Full(installed),StringComparison.OrdinalIgnoreCase)){
      // These checks run before anything is copied, so an unrecognised or linked folder stops the
      // uninstall with no change.
      Guard.EnsureNotRunning(); Guard.NoLinks(root); if(!ArchiveInstaller.IsOwned(root)) throw new System.IO.IOException("Installation non reconnue.");
      // The "N" format gives 32 hex digits and no hyphens, and the prefix is the one phase two
      // checks on its own folder.
      string staging=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"GalbeNor-uninstall-"+Guid.NewGuid().ToString("N")); Guard.NoLinks(staging); System.IO.Directory.CreateDirectory(staging);
      string helper=System.IO.Path.Combine(staging,"Uninstall.exe"); System.IO.File.Copy(installed,helper);
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper,"--uninstall"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=staging});
      // Phase one does not wait for the copy, so its exit code does not reflect the uninstall.
      return 0;
    }
    // The second phase runs only from a temp copy named Uninstall.exe inside a
    // "GalbeNor-uninstall-" folder whose hash matches the installed file.
    string helperDirectory=System.IO.Path.GetDirectoryName(current); Guard.Within(current,System.IO.Path.GetTempPath()); if(System.IO.Path.GetFileName(current)!="Uninstall.exe"||!System.IO.Path.GetFileName(helperDirectory).StartsWith("GalbeNor-uninstall-",StringComparison.Ordinal)||!System.IO.File.Exists(installed)||Guard.Sha256(current)!=Guard.Sha256(installed)) throw new System.IO.IOException("Lancez la désinstallation depuis les applications Windows ou le dossier GalbeNor.");
    bool created; using(Mutex mutex=new Mutex(true,@"Local\GalbeNorInstaller-"+UserId(),out created)){
      if(!created) throw new System.IO.IOException("Une installation ou désinstallation est déjà ouverte.");
      try{
        // No is the default button, and any answer but Yes returns 0 with nothing removed.
        if(MessageBox.Show("Désinstaller GalbeNor ?\n\nVos dossiers de travail et votre activation payante seront conservés.","Désinstaller GalbeNor",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return 0;
        WindowsIntegration.Uninstall(root);
        MessageBox.Show("GalbeNor a été désinstallé. Vos données et votre activation sont conservées.","GalbeNor",MessageBoxButtons.OK,MessageBoxIcon.Information);
      } finally{ mutex.ReleaseMutex(); }
    }
    return 0;
  }
 }
}
