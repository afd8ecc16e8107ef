/*
 * Shows the fixed-size setup window and, on the install click, runs in order: checks, download
 * into a fresh temp folder, hash check and extraction on a worker thread, and shortcut
 * registration. Progress flows from the downloader and installer through a Progress object, which
 * updates the bar and status text on the UI thread. The running flag and the cancellation source
 * are shared by the install handler, the cancel button and the closing handler. After a success
 * the install button becomes a close button. The temp folder is removed in every outcome.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalmeRex {
 sealed class SetupForm : Form {
  /// <summary>
  /// Created for each run and disposed and set to null in StartInstall's finally, so it is only
  /// usable while running is true.
  /// </summary>
  CancellationTokenSource cancellation;
  /// <summary>
  /// finished is set once, on success, and never reset, so the install button from then on only
  /// closes the form.
  /// </summary>
  bool running, finished;
  readonly Button install=new Button(), cancel=new Button();
  readonly Label status=new Label(), description=new Label();
  readonly ProgressBar progress=new ProgressBar();
  readonly CheckBox desktop=new CheckBox(), menu=new CheckBox(), launch=new CheckBox();
  /// <summary>
  /// Read once. The existence checks, the button labels and the displayed path all use this value.
  /// </summary>
  readonly string target=WindowsIntegration.InstallPath;
  public SetupForm(){
    // Setting both limits to the current outer size stops resizing. It has to come after
    // ClientSize, which changes Size.
    Text="Installer GalbeNor"; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(660,500); MinimumSize=MaximumSize=Size;
    FormBorderStyle=FormBorderStyle.FixedDialog;
    MaximizeBox=false; BackColor=Color.White; Font=new Font("Segoe UI",10F); AutoScaleMode=AutoScaleMode.Dpi;
    using(Stream iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanlenia.ico")){ if(iconStream!=null) Icon=new Icon(iconStream); }
    PictureBox logo=new PictureBox{ Location=new Point(35,30),
     Size=new Size(78,78), SizeMode=PictureBoxSizeMode.Zoom };
    using(Stream logoStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanlenia.logo")){
      // Image.FromStream needs its stream open for the image's lifetime, so a Bitmap copy is kept
      // and the stream can be disposed.
      if(logoStream!=null){ using(Image source=Image.FromStream(logoStream)) logo.Image=new Bitmap(source); }
    }
    Controls.Add(logo);
    Label title=new Label{ Text="GalbeNor", Location=new Point(132,29),
     Size=new Size(480,44), Font=new Font("Segoe UI",25F,FontStyle.Bold), ForeColor=Color.FromArgb(26,46,78) };
    Controls.Add(title);
    Label subtitle=new Label{ Text="Installation Windows · version "+InstallerConfig.Version,
     Location=new Point(135,80), Size=new Size(480,25), ForeColor=Color.FromArgb(88,108,136) };
    Controls.Add(subtitle);
    description.Text="Téléchargez le logiciel complet, puis activez-le avec votre licence Lanlenia.\nL'installation ne demande pas de droits administrateur.";
    description.Location=new Point(36,137); description.Size=new Size(590,56); description.ForeColor=Color.FromArgb(44,63,88); Controls.Add(description);
    desktop.Text="Créer un raccourci sur le Bureau"; desktop.Checked=true; desktop.Location=new Point(36,211); desktop.Size=new Size(570,26); Controls.Add(desktop);
    menu.Text="Ajouter GalbeNor au menu Démarrer"; menu.Checked=true; menu.Location=new Point(36,243); menu.Size=new Size(570,26); Controls.Add(menu);
    launch.Text="Ouvrir GalbeNor après l'installation"; launch.Checked=true; launch.Location=new Point(36,275); launch.Size=new Size(570,26); Controls.Add(launch);
    // For example 92538593 / 1048576 ≈ 88.25, shown as 88.3, or 88,3 under a French culture, since
    // the current culture formats it.
    status.Text=Directory.Exists(target)?"Une installation est présente. Elle sera sauvegardée avant mise à jour.":"Prêt à télécharger "+(InstallerConfig.ZipSize/1048576.0).ToString("0.0")+" Mo.";
    status.Location=new Point(36,326); status.Size=new Size(590,42); status.ForeColor=Color.FromArgb(67,91,124); Controls.Add(status);
    progress.Location=new Point(36,374); progress.Size=new Size(588,11); progress.Minimum=0; progress.Maximum=100; Controls.Add(progress);
    install.Text=Directory.Exists(target)?"Mettre à jour":"Installer"; install.Location=new Point(420,413); install.Size=new Size(204,45); install.FlatStyle=FlatStyle.Flat; install.FlatAppearance.BorderSize=0; install.BackColor=Color.FromArgb(37,99,235); install.ForeColor=Color.White; install.Font=new Font("Segoe UI",11F,FontStyle.Bold); install.Click += StartInstall; Controls.Add(install);
    // While a run is active this only cancels, and the form stays open. Otherwise it closes the
    // form.
    cancel.Text="Annuler"; cancel.Location=new Point(286,413); cancel.Size=new Size(120,45); cancel.FlatStyle=FlatStyle.Flat; cancel.FlatAppearance.BorderColor=Color.FromArgb(213,224,240); cancel.Click += delegate{ if(running) cancellation.Cancel(); else Close(); }; Controls.Add(cancel);
    Label path=new Label{Text="Dossier : "+target,Location=new Point(36,471),Size=new Size(588,19),Font=new Font("Segoe UI",8F),ForeColor=Color.FromArgb(104,121,145),AutoEllipsis=true}; Controls.Add(path);
    FormClosing += OnSetupClosing;
  }
  async void StartInstall(object sender, EventArgs e){
    if(finished){ Close(); return; }
    if(running) return; string staging=null;
    // All three checks throw before running is set and before any folder is made, so a refused
    // target leaves the disk untouched.
    try{ Guard.EnsureNotRunning(); Guard.NoLinks(target); if(Directory.Exists(target) && !ArchiveInstaller.IsOwned(target)) throw new IOException("Le dossier cible existe mais ne correspond pas à une installation reconnue. Aucun fichier n'a été modifié.");
      // The options are locked so the values that Register reads later are the ones shown during
      // the run.
      running=true; install.Enabled=false; desktop.Enabled=menu.Enabled=launch.Enabled=false;
      // The "GalbeNor-setup-" prefix must match the one that DeleteCreatedTree is given in the
      // finally block.
      cancellation=new CancellationTokenSource(); staging=Path.Combine(Path.GetTempPath(),"GalbeNor-setup-"+Guid.NewGuid().ToString("N")); Guard.NoLinks(staging); Directory.CreateDirectory(staging);
      // Values are clamped to the bar's 0–100 range, so 120 shows as 100 and −5 as 0.
      Progress<InstallProgress> reporter=new Progress<InstallProgress>(delegate(InstallProgress value){ if(!IsDisposed){ progress.Value=Math.Max(0,Math.Min(100,value.Percent)); status.Text=value.Message; } });
      string zip=await Downloader.Download(staging,cancellation.Token,reporter);
      string self=Application.ExecutablePath;
      // Verification and extraction run off the UI thread. The repeated EnsureNotRunning,
      // including at the "before_commit" checkpoint, stops the install if the program was started
      // during the download.
      await Task.Run(delegate(){ Guard.EnsureNotRunning(); Guard.Verify(zip,InstallerConfig.ZipSize,InstallerConfig.ZipSha256); ArchiveInstaller.Install(zip,target,self,cancellation.Token,reporter,delegate(string checkpoint){ if(checkpoint=="before_commit") Guard.EnsureNotRunning(); }); });
      // Runs on the UI thread after extraction. Its warnings are shown together and do not turn
      // the run into a failure.
      System.Collections.Generic.List<string> warnings=WindowsIntegration.Register(target,desktop.Checked,menu.Checked);
      finished=true; progress.Value=100; status.Text="Installation terminée. Votre licence reste nécessaire pour utiliser le logiciel."; install.Text="Terminer"; cancel.Visible=false;
      if(warnings.Count!=0) MessageBox.Show(string.Join("\n",warnings),"Installation terminée",MessageBoxButtons.OK,MessageBoxIcon.Information);
      // A failed launch only shows a hint, and the installation still counts as finished.
      if(launch.Checked){ try{ System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(target,"GalbeNor.exe")){UseShellExecute=true,WorkingDirectory=target}); }catch{ MessageBox.Show("Le logiciel est installé. Ouvrez GalbeNor depuis son raccourci.","GalbeNor",MessageBoxButtons.OK,MessageBoxIcon.Information); } }
    }catch(OperationCanceledException){ status.Text="Installation annulée. L'ancienne version, si présente, est conservée."; progress.Value=0;
    }catch(Exception ex){ status.Text="L'installation n'a pas abouti."; MessageBox.Show(ex.Message,"Installation interrompue",MessageBoxButtons.OK,MessageBoxIcon.Error); }
    finally{ running=false; install.Enabled=true; if(!finished) desktop.Enabled=menu.Enabled=launch.Enabled=true; if(cancellation!=null){ cancellation.Dispose(); cancellation=null; } if(staging!=null && Directory.Exists(staging)){ try{Guard.DeleteCreatedTree(staging,Path.GetTempPath(),"GalbeNor-setup-");}catch{} } }
  }
  /// <summary>
  /// While running, closing is blocked. A Yes answer only cancels, and the form stays open until
  /// the handler returns. The run may end while the box is open, leaving nothing to cancel.
  /// </summary>
  void OnSetupClosing(object sender, FormClosingEventArgs e){ if(!running) return; e.Cancel=true; if(MessageBox.Show("Annuler le téléchargement ou l'installation en cours ?","GalbeNor",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes) cancellation?.Cancel(); }
 }
}
