/*
 * Runs the transfer-folder self-test or publishes one staged file; the exit code is 0 on success,
 * 1 on failure and 2 for unrecognized arguments.
 */
using System;

internal class TransferFolderTool {
  private static int Main(string[] args) {
    try {
      if (args.Length == 1 && args[0] == "--self-test") {
        TransferFolders.SelfTest();
        return 0;
      } else if (args.Length == 2 && args[0] == "--publish") {
        TransferFolders.ShareCompleted(args[1]);
        return 0;
      }
      return 2;
    } catch (Exception error) {
      // Error details are printed only for the self-test; a failed publish just returns 1.
      if (args.Length == 1 && args[0] == "--self-test") Console.Error.WriteLine(error);
      return 1;
    }
  }
}
