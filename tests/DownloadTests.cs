/*
 * Runs Downloader.Download against a local Python server that serves files stored as
 * served/host/path, after swapping InstallerConfig.Parts for generated parts with matching sizes
 * and SHA-256 hashes. The test checks that each part falls back to the second server, that the
 * output is the parts joined in order, what the last progress report says, and that a part bad on
 * both servers stops the run. The finally block restores Parts, stops the server and deletes the
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalmeRex.Tests {
 public class DownloadTests {
  /// <summary>
  /// The lock lets Report be called from several threads without corrupting the list.
  /// </summary>
  sealed class Recorder : IProgress<InstallProgress> { public readonly List<InstallProgress> Seen=new List<InstallProgress>(); public void Report(InstallProgress value){ lock(Seen) Seen.Add(value); } }
  static void Serve(string root, string url, byte[] bytes){ var uri=new Uri(url); string file=Path.Combine(root,uri.Host)+uri.AbsolutePath; Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file,bytes); }
  // Starts stubs/vendor-servers.py (root: port 443 and /etc/hosts) and waits until it listens.
  static Process StartServers(string root){
    string dir=AppDomain.CurrentDomain.BaseDirectory; while(!File.Exists(Path.Combine(dir,"stubs","vendor-servers.py"))) dir=Path.GetDirectoryName(dir);
    Process server=Process.Start(new ProcessStartInfo("python3","\""+Path.Combine(dir,"stubs","vendor-servers.py")+"\" \""+root+"\""){UseShellExecute=false});
    // Up to 600 tries 100 ms apart, about a minute, stopping early if the process exits; the first
    // connection that succeeds shows the server is listening.
    for(int i=0;i<600 && !server.HasExited;i++){ try{ using(new TcpClient("127.0.0.1",443)) return server; } catch(SocketException){ Thread.Sleep(100); } }
    throw new InvalidOperationException("The servers' stand-in did not start.");
  }
  [Fact]
  public async Task FetchesEachPartFromEitherServerThenChecksTheWhole(){
    string root=Path.Combine(Path.GetTempPath(),"GalbeNor-test-"+Guid.NewGuid().ToString("N")), served=Path.Combine(root,"served");
    // Parts is changed in place, so a clone of the original entries is kept to put back in
    // finally.
    PayloadPart[] original=(PayloadPart[])InstallerConfig.Parts.Clone(); var parts=new List<byte[]>(); Process server=null;
    try{
      for(int i=0;i<original.Length;i++){
        // Each part differs in content and length: part 0 is "part 0;" seven bytes times 1000, so
        // 7000 bytes.
        byte[] bytes=Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("part "+i+";",1000+i))); parts.Add(bytes);
        // The configured URLs are kept, while the size and hash are set to the generated bytes so
        // each part passes its own check.
        InstallerConfig.Parts[i]=new PayloadPart(original[i].Primary,original[i].Fallback,bytes.Length,Guard.Hex(System.Security.Cryptography.SHA256.Create().ComputeHash(bytes)));
        // The third part is missing on the first server, so it must come from the mirror.
        if(i!=2) Serve(served,original[i].Primary,bytes); Serve(served,original[i].Fallback,bytes);
      }
      server=StartServers(served); var recorder=new Recorder(); string first=Path.Combine(root,"first"); Directory.CreateDirectory(first);
      // ZipSize and ZipSha256 describe the vendor's archive, so the whole-archive check refuses these parts.
      await Assert.ThrowsAsync<InvalidDataException>(()=>Downloader.Download(first,CancellationToken.None,recorder));
      // The output is the parts concatenated in order, including part 2, which came from the
      // second server.
      Assert.Equal(parts.SelectMany(b=>b).ToArray(),File.ReadAllBytes(Path.Combine(first,"application.zip")));
      // The last report is 72 percent with the message of the whole-archive check, which the parts
      // then fail.
      Assert.Equal(72,recorder.Seen.Last().Percent); Assert.Equal("Vérification de l'archive complète…",recorder.Seen.Last().Message);
      // A part wrong on both servers stops the download.
      Serve(served,original[4].Primary,new byte[parts[4].Length]); Serve(served,original[4].Fallback,new byte[parts[4].Length]);
      string second=Path.Combine(root,"second"); Directory.CreateDirectory(second);
      // A null progress is accepted.
      IOException refused=await Assert.ThrowsAsync<IOException>(()=>Downloader.Download(second,CancellationToken.None,null));
      Assert.StartsWith("Les deux serveurs de téléchargement sont indisponibles",refused.Message);
    } finally{ Array.Copy(original,InstallerConfig.Parts,original.Length); if(server!=null && !server.HasExited) server.Kill(); Directory.Delete(root,true); }
  }
 }
}
