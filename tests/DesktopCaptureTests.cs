using System.Drawing;
using System.IO;
using System.Diagnostics;
using Xunit;

// Runs on the Xvfb screen of the README's test command: 2560x1440, larger than the 1920x1080 fit.
public class DesktopCaptureTests {
  const string Exe = "DesktopCapture.exe";

  static Bitmap Frame(BinaryReader stdout) {
    return new Bitmap(new MemoryStream(stdout.ReadBytes(stdout.ReadInt32())));
  }

  [Fact]
  public void SelfTestPasses() {
    var result = Programs.Finish(Programs.Mono(Exe, "--self-test"));
    Assert.Equal(0, result.Item1);
    Assert.Contains("self-tests passed", result.Item2);
  }

  [Fact]
  public void WakeAndProbeListsTheScreen() {
    var result = Programs.Finish(Programs.Mono(Exe, "--wake-and-probe"));
    Assert.Equal(0, result.Item1);
    Assert.Equal("{\"monitors\":[{\"left\":0,\"top\":0,\"width\":2560,\"height\":1440,\"primary\":true}]}", result.Item2.Trim());
    result = Programs.Finish(Programs.Mono(Exe, "--wake-and-probe", display: false));
    Assert.Equal(1, result.Item1);
    Assert.Equal("{\"stage\":\"wake-probe\",\"error\":\"InvalidOperationException\"}", result.Item3.Trim());
  }

  [Fact]
  public void CaptureStreamsTheRegionUntilStop() {
    Programs.Start("xsetroot", "-solid #2060a0").WaitForExit();
    var capture = Programs.Mono(Exe, "");
    var stdout = new BinaryReader(capture.StandardOutput.BaseStream);
    capture.StandardInput.WriteLine("{\"left\":100,\"top\":50,\"width\":320,\"height\":240}");
    capture.StandardInput.Flush();
    using (var frame = Frame(stdout)) {
      Assert.Equal(new Size(320, 240), frame.Size);
      Assert.Equal(Color.FromArgb(0x20, 0x60, 0xa0), frame.GetPixel(160, 120));
    }
    capture.StandardInput.WriteLine("{\"fps\":4}");
    capture.StandardInput.WriteLine("{\"wake\":true}");
    capture.StandardInput.Flush();
    Frame(stdout).Dispose();
    capture.StandardInput.WriteLine("{\"stop\":true}");
    var result = Programs.Finish(capture);
    Assert.Equal(0, result.Item1);
    Assert.Equal("", result.Item3);
  }

  [Fact]
  public void CaptureFitsTheWholeScreenAndEndsWithInput() {
    var capture = Programs.Mono(Exe, "");
    capture.StandardInput.WriteLine("{\"left\":0,\"top\":0,\"width\":2560,\"height\":1440}");
    capture.StandardInput.Flush();
    using (var frame = Frame(new BinaryReader(capture.StandardOutput.BaseStream)))
      Assert.Equal(new Size(1920, 1080), frame.Size);
    Assert.Equal(0, Programs.Finish(capture).Item1);
  }

  [Fact]
  public void CaptureOfARegionOffTheScreenFails() {
    var capture = Programs.Mono(Exe, "");
    capture.StandardInput.WriteLine("{\"left\":2500,\"top\":0,\"width\":100,\"height\":100}");
    var result = Programs.Finish(capture);
    Assert.Equal(1, result.Item1);
    Assert.Equal("{\"stage\":\"display-wake\",\"error\":\"ArgumentException\"}", result.Item3.Trim());
  }
}
