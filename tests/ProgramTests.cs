using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JalmeRex.Tests {
 // Runs Program.Main as the exe does, under a display (xvfb-run), and closes each window it opens
 // once it is idle, noting its title and the texts of its controls.
 public class ProgramTests {
  static int Main(string[] args, List<string> shown){
    EventHandler close=delegate{ foreach(Form form in Application.OpenForms.Cast<Form>().ToArray()){ shown.Add(form.Text+": "+string.Join(" | ",form.Controls.Cast<Control>().Select(c=>c.Text))); form.Close(); } };
    Application.Idle+=close;
    try{ return (int)typeof(SetupForm).Assembly.EntryPoint.Invoke(null,new object[]{args}); } finally{ Application.Idle-=close; }
  }
  [Fact]
  public void OpensTheWindowOrRefusesAWrongStart(){
    var shown=new List<string>();
    Assert.Equal(0,Main(new string[0],shown));
    Assert.Contains("Installer GalbeNor:",shown[0]); Assert.Contains(System.IO.Directory.Exists(WindowsIntegration.InstallPath)?"Une installation est présente. Elle sera sauvegardée avant mise à jour. |  | Mettre à jour":"Prêt à télécharger 88.3 Mo. |  | Installer",shown[0]);
    shown.Clear(); Assert.Equal(1,Main(new[]{"foo"},shown)); Assert.StartsWith("GalbeNor — installation:",shown[0]);
    using(new Mutex(true,@"Local\GalbeNorInstaller-"+Environment.UserName)){ shown.Clear(); Assert.Equal(1,Main(new string[0],shown)); Assert.StartsWith("GalbeNor:",shown[0]); }
  }
 }
}
