/*
 * Calls Downloader's three checks directly: the URL rules, the response headers and the copy that
 * is limited by length and hash. Each refused case must raise InvalidDataException, and the
 * accepted ones simply must not throw.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalmeRex.Tests {
 public class DownloaderRuleTests {
  [Fact]
  public void ValidateUrlAcceptsTheConfiguredPartsOnly(){
    // Every configured primary and fallback URL must pass.
    foreach(PayloadPart part in InstallerConfig.Parts){ Downloader.ValidateUrl(part.Primary); Downloader.ValidateUrl(part.Fallback); }
    // Each refused URL changes one thing: the scheme, the host, an explicit port, user info in the
    // address, or the path.
    foreach(string url in new[]{ "http://audit.vendor.example/downloads/payload/a.bin", "https://other.example/downloads/payload/a.bin", "https://audit.vendor.example:8443/downloads/payload/a.bin", "https://user@audit.vendor.example/downloads/payload/a.bin", "https://mirror.vendor.example/other/a.bin" })
      Assert.Throws<InvalidDataException>(()=>Downloader.ValidateUrl(url));
  }
  [Fact]
  public void ValidateHeadersRefusesStatusLengthAndEncoding(){
    // A length of -1 passes, while a redirect status, a length of 11 over a limit of 10, and a
    // gzip encoding each fail.
    Downloader.ValidateHeaders(HttpStatusCode.OK,-1,null,10);
    Assert.Throws<InvalidDataException>(()=>Downloader.ValidateHeaders(HttpStatusCode.Found,10,null,10));
    Assert.Throws<InvalidDataException>(()=>Downloader.ValidateHeaders(HttpStatusCode.OK,11,null,10));
    Assert.Throws<InvalidDataException>(()=>Downloader.ValidateHeaders(HttpStatusCode.OK,10,"gzip",10));
  }
  [Fact]
  public async Task CopyBoundedRefusesLengthAndHash(){
    byte[] data={1,2,3,4}; string hash=Guard.Hex(System.Security.Cryptography.SHA256.Create().ComputeHash(data));
    // With the exact length of 4 and the matching hash, the bytes reach the output unchanged.
    var output=new MemoryStream(); await Downloader.CopyBounded(new MemoryStream(data),output,4,hash,CancellationToken.None,null); Assert.Equal(data,output.ToArray());
    // A limit of 3 or 5 for 4 bytes both fail, so the length must match exactly, and a wrong hash
    // fails on its own.
    await Assert.ThrowsAsync<InvalidDataException>(()=>Downloader.CopyBounded(new MemoryStream(data),new MemoryStream(),3,hash,CancellationToken.None,null));
    await Assert.ThrowsAsync<InvalidDataException>(()=>Downloader.CopyBounded(new MemoryStream(data),new MemoryStream(),5,hash,CancellationToken.None,null));
    await Assert.ThrowsAsync<InvalidDataException>(()=>Downloader.CopyBounded(new MemoryStream(data),new MemoryStream(),4,new string('0',64),CancellationToken.None,null));
  }
 }
}
