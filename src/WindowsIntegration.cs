using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace JalmeRex {
 /// <summary>
 /// Per-user integration only (HKCU, the user's own folders), so no admin rights are needed.
 /// </summary>
 internal static class WindowsIntegration {
  const string AppsKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalbeNor";
  public static string InstallPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","GalbeNor"); } }
  // SpecialFolder.Programs is built from ApplicationData here, because Mono has no Programs folder.
  static string[] Shortcuts(){ return new[]{ Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"GalbeNor.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Microsoft","Windows","Start Menu","Programs","GalbeNor.lnk") }; }
  /// <summary>
  /// The Apps entry must be written, while a shortcut that fails only becomes a warning line,
  /// since the installation itself is complete by then.
  /// </summary>
  public static List<string> Register(string target, bool desktop, bool menu){
    string exe=Path.Combine(target,"GalbeNor.exe");
    using(RegistryKey key=Registry.CurrentUser.CreateSubKey(AppsKey)){
      key.SetValue("DisplayName","GalbeNor"); key.SetValue("DisplayVersion",InstallerConfig.Version); key.SetValue("InstallLocation",target); key.SetValue("DisplayIcon",exe);
      key.SetValue("UninstallString","\""+Path.Combine(target,"Uninstall.exe")+"\" --uninstall"); key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord);
    }
    List<string> warnings=new List<string>(); string[] links=Shortcuts(); bool[] wanted={desktop,menu}; string[] names={"sur le Bureau","dans le menu Démarrer"};
    for(int i=0;i<links.Length;i++){
      if(!wanted[i]) continue;
      try{ dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); dynamic link=shell.CreateShortcut(links[i]); link.TargetPath=exe; link.WorkingDirectory=target; link.Save(); }
      catch(Exception ex){ warnings.Add("Le raccourci "+names[i]+" n'a pas pu être créé : "+ex.Message); }
    }
    return warnings;
  }
  /// <summary>
  /// Work folders and the activation live elsewhere and are not touched.
  /// </summary>
  public static void Uninstall(string root){
    foreach(string link in Shortcuts()) if(File.Exists(link)) File.Delete(link);
    Registry.CurrentUser.DeleteSubKeyTree(AppsKey,false);
    Guard.DeleteCreatedTree(root,Path.GetDirectoryName(Guard.Full(root)),"GalbeNor");
  }
 }
}
