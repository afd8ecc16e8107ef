/*
 * Points the user's desktop and config folders at a temp home, then calls Register with no
 * shortcut ticked and then with both ticked. It checks every value of the Apps key and that each
 * saved link holds the exe path. Uninstall must then remove the key, the links and the target. The
 * finally block removes the key and the home folder again.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace JalmeRex.Tests {
 public class WindowsIntegrationTests {
  [Fact]
  public void RegistersTheTickedShortcutsAndUninstallsAll(){
    // The user's folders are pointed at a temp home, so no real shortcut is touched.
    string home=Path.Combine(Path.GetTempPath(),"GalbeNor-test-"+Guid.NewGuid().ToString("N")), target=Path.Combine(home,"GalbeNor");
    string desktop=Path.Combine(home,"Desktop"), menu=Path.Combine(home,"config","Microsoft","Windows","Start Menu","Programs");
    // ApplicationData resolves to XDG_CONFIG_HOME here, so the Start menu path built by Shortcuts
    // falls inside menu.
    Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR",desktop); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",Path.Combine(home,"config"));
    // Both link folders must exist, because saving a link fails when its folder is missing, and
    // that would only give a warning.
    Directory.CreateDirectory(desktop); Directory.CreateDirectory(menu); Directory.CreateDirectory(target);
    try{
      // With nothing ticked, no warning is returned and no link file is written.
      Assert.Empty(WindowsIntegration.Register(target,false,false));
      Assert.False(File.Exists(Path.Combine(desktop,"GalbeNor.lnk"))); Assert.False(File.Exists(Path.Combine(menu,"GalbeNor.lnk")));
      Assert.Empty(WindowsIntegration.Register(target,true,true));
      using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalbeNor")){
        Assert.Equal("GalbeNor",key.GetValue("DisplayName")); Assert.Equal(InstallerConfig.Version,key.GetValue("DisplayVersion")); Assert.Equal(target,key.GetValue("InstallLocation"));
        Assert.Equal(Path.Combine(target,"GalbeNor.exe"),key.GetValue("DisplayIcon")); Assert.Equal("\""+Path.Combine(target,"Uninstall.exe")+"\" --uninstall",key.GetValue("UninstallString"));
        Assert.Equal(1,key.GetValue("NoModify")); Assert.Equal(1,key.GetValue("NoRepair"));
      }
      // The saved link text must contain the exe path.
      foreach(string link in new[]{ Path.Combine(desktop,"GalbeNor.lnk"), Path.Combine(menu,"GalbeNor.lnk") }) Assert.Contains(Path.Combine(target,"GalbeNor.exe"),File.ReadAllText(link));
      WindowsIntegration.Uninstall(target);
      Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalbeNor"));
      // The target is removed because it lies in home and its name starts with GalbeNor.
      Assert.Empty(Directory.GetFiles(desktop)); Assert.Empty(Directory.GetFiles(menu)); Assert.False(Directory.Exists(target));
    } finally{ Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalbeNor",false); Directory.Delete(home,true); }
  }
 }
}
