using System;
using System.Diagnostics;
using System.IO;

// Starts the built programs (out/, made by build.sh) under Mono, as the larger program would.
static class Programs {
  internal static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out"));

  internal static Process Start(string file, string arguments, string folder = null, bool display = true) {
    var info = new ProcessStartInfo(file, arguments) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
      WorkingDirectory = folder ?? Out
    };
    if (!display) info.EnvironmentVariables.Remove("DISPLAY");
    return Process.Start(info);
  }
  internal static Process Mono(string exe, string arguments, string folder = null, bool display = true) {
    return Start("mono", "\"" + Path.Combine(Out, exe) + "\" " + arguments, folder, display);
  }
  // Closes stdin and returns the exit code, stdout and stderr.
  internal static Tuple<int, string, string> Finish(Process process) {
    process.StandardInput.Close();
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return Tuple.Create(process.ExitCode, output, error.Result);
  }
}
