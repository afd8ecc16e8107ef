// Stand-in for the Windows Script Host's "WScript.Shell" COM object, which Mono can't create.
// Mono's Microsoft.VisualBasic.Interaction.CreateObject finds this class by its ProgId. Only the
// members that WindowsIntegration calls; compiled in only when not building on Windows.
using System.IO;
using System.Runtime.InteropServices;

namespace JalmeRex {
 [ProgId("WScript.Shell")]
 public sealed class WScriptShell {
  public WScriptShortcut CreateShortcut(string path){ return new WScriptShortcut(path); }
 }
 public sealed class WScriptShortcut {
  readonly string path;
  public string TargetPath { get; set; }
  public string WorkingDirectory { get; set; }
  internal WScriptShortcut(string path){ this.path=path; }
  // The file holds the target and the working folder. Like the shell, saving fails when the
  // shortcut's folder is missing.
  public void Save(){ File.WriteAllLines(path,new[]{ TargetPath, WorkingDirectory }); }
 }
}
