using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Xunit;

// Each test runs the tool in its own folder holding the transfer root; the stand-in records the
// DACL that --publish sets in the file's extended attribute user.security.
public class TransferFolderToolTests {
  const string Exe = "TransferFolderTool.exe";
  static readonly Type Folders = Assembly.LoadFrom(Path.Combine(Programs.Out, Exe)).GetType("TransferFolders");
  static readonly string Staged = ".s2s-" + Guid.NewGuid().ToString("N") + ".part";
  readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

  [DllImport("libc")] static extern long getxattr(string path, string name, byte[] value, long size);
  [DllImport("libc")] static extern int link(string existing, string created);

  static string Constant(string name) {
    return (string)Folders.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
  }
  string Stage(string name) {
    var stage = Directory.CreateDirectory(Path.Combine(folder, Constant("Root"), Constant("StageName"))).FullName;
    File.WriteAllText(Path.Combine(stage, name), "transfer");
    return Path.Combine(stage, name);
  }
  int Publish(string file) {
    return Programs.Finish(Programs.Mono(Exe, "--publish \"" + file + "\"", folder)).Item1;
  }
  static RawSecurityDescriptor Recorded(string file) {
    var value = new byte[4096];
    long size = getxattr(file, "user.security", value, value.Length);
    return size < 0 ? null : new RawSecurityDescriptor(value, 0);
  }

  [Fact]
  public void PublishSharesAStagedFile() {
    var file = Stage(Staged);
    Assert.Equal(0, Publish(file));
    var recorded = Recorded(file);
    Assert.True((recorded.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0);
    Assert.Contains(recorded.DiscretionaryAcl.Cast<CommonAce>(), ace =>
      ace.SecurityIdentifier.IsWellKnown(WellKnownSidType.WorldSid) && ace.AccessMask == 0x301BF);
  }

  [Fact]
  public void PublishRejectsFilesOutsideStagingOrMisnamed() {
    Stage(Staged);
    var outside = Path.Combine(folder, Staged);
    File.WriteAllText(outside, "transfer");
    foreach (var file in new[] { outside, Stage(".s2s-" + Guid.NewGuid().ToString("N").ToUpperInvariant() + ".part") }) {
      Assert.Equal(1, Publish(file));
      Assert.Null(Recorded(file));
    }
  }

  [Fact]
  public void PublishRejectsAHardLinkedFile() {
    var file = Stage(Staged);
    Assert.Equal(0, link(file, Path.Combine(folder, "second")));
    Assert.Equal(1, Publish(file));
    Assert.Null(Recorded(file));
  }

  [Theory]
  [InlineData("")]
  [InlineData("--share x")]
  public void OtherArgumentsExitTwo(string arguments) {
    Assert.Equal(2, Programs.Finish(Programs.Mono(Exe, arguments)).Item1);
  }
}
