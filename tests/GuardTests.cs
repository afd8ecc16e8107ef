/*
 * Builds a temp root holding real/f.txt and a link pointing to real, made with libc symlink, then
 * checks which paths and deletions Guard refuses. The finally block removes the link and the root.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace JalmeRex.Tests {
 public class GuardTests {
  [DllImport("libc")] static extern int symlink(string target, string link);
  [Fact]
  public void RefusesLinksSiblingsAndDeletesOutsideItsFolders(){
    string root=Path.Combine(Path.GetTempPath(),"GalbeNor-test-"+Guid.NewGuid().ToString("N")), real=Path.Combine(root,"real"), link=Path.Combine(root,"link");
    // symlink returns 0 on success, so the test needs a Unix libc.
    Directory.CreateDirectory(real); File.WriteAllText(Path.Combine(real,"f.txt"),"x"); Assert.Equal(0,symlink(real,link));
    try{
      Guard.NoLinks(Path.Combine(real,"f.txt"));
      Assert.Throws<IOException>(()=>Guard.NoLinks(Path.Combine(link,"f.txt")));
      Assert.Throws<IOException>(()=>Guard.DeleteCreatedTree(root,Path.GetTempPath(),"GalbeNor-"));
      // root+"2" starts with root's text but lies outside it, so Within must compare whole folder
      // names.
      Assert.Throws<IOException>(()=>Guard.Within(root+"2",root));
      Assert.Throws<IOException>(()=>Guard.DeleteCreatedTree(real,Path.Combine(root,"other"),"real"));
      Assert.Throws<IOException>(()=>Guard.DeleteCreatedTree(real,root,"GalbeNor"));
      // The right parent and a matching prefix let the folder be deleted.
      Guard.DeleteCreatedTree(real,root,"re"); Assert.False(Directory.Exists(real));
    } finally{ File.Delete(link); Directory.Delete(root,true); }
  }
 }
}
