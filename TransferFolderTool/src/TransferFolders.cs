/*
 * Creates and locks down a transfer folder tree on Windows: a root that everyone may read and add
 * to, and a hidden staging subfolder reachable only by the system account, Administrators and the
 * owner. EnsureAt creates both directories with a private descriptor already attached, reopens
 * them through handles that refuse reparse points, checks their owner, rewrites each DACL through
 * those same handles, and returns a Lease that keeps both handles open. ShareAt accepts only a
 * correctly named part file directly inside staging and rewrites its DACL so everyone gets Modify.
 * SelfTest runs the same sequence against a temporary folder owned by the current user and checks
 * the resulting rules.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

internal static class TransferFolders {
  internal const string Root = @"C:\Screen2Screen-Transfers";
  /// <summary>
  /// ShareAt requires a published file to sit directly in this subfolder.
  /// </summary>
  internal const string StageName = ".s2s-staging";
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CreateDirectory(string path, ref Attributes attributes);
  [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr value);
  [DllImport("advapi32.dll")] private static extern uint GetSecurityInfo(SafeFileHandle handle, int type, uint information, out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetSecurityDescriptorDacl(IntPtr descriptor, out bool present, out IntPtr acl, out bool defaulted);
  [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetSecurityDescriptorOwner(IntPtr descriptor, out IntPtr owner, out bool defaulted);
  [DllImport("advapi32.dll")] private static extern uint SetSecurityInfo(SafeFileHandle handle, int type, uint information, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

  private static SafeFileHandle Open(string path, bool directory, bool inspect = false) {
    // Inspect mode asks only for READ_CONTROL and FILE_READ_ATTRIBUTES and shares read, write and
    // delete (7); the default asks for MAXIMUM_ALLOWED, so the handle can also write the DACL and
    // owner, and shares only read and write (3), so while it is open nobody else can open the path
    // for delete or rename.
    var share = inspect ? 7U : 3U;
    var access = inspect ? 0x20000U | 0x80U : 0x02000000U;
    // OPEN_EXISTING (3) never creates anything, FILE_FLAG_OPEN_REPARSE_POINT opens a link itself
    // rather than its target, and FILE_FLAG_BACKUP_SEMANTICS is required to open a directory at
    // all.
    var handle = CreateFile(path, access, share, IntPtr.Zero, 3, 0x00200000U | (directory ? 0x02000000U : 0), IntPtr.Zero);
    if (handle.IsInvalid) { handle.Dispose(); throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
    Info info;
    // Refuses a reparse point (0x400), a mismatch between the directory bit (0x10) and what the
    // caller expects, or a file with more than one hard link; for example, links == 2 means the
    // same data is reachable from another path.
    if (!GetFileInformationByHandle(handle, out info) || (info.attributes & 0x400) != 0 ||
        ((info.attributes & 0x10) != 0) != directory || (!directory && info.links != 1)) {
      handle.Dispose(); throw new System.Security.SecurityException("Transfer path is linked or unavailable.");
    }
    return handle;
  }
  /// <summary>
  /// Writes the DACL, and the owner too when owner is true, onto a handle that Open has already
  /// checked, so the change lands on that object rather than on whatever the path names later.
  /// </summary>
  private static void Apply(SafeFileHandle handle, FileSystemSecurity security, bool owner) {
    var binary = security.GetSecurityDescriptorBinaryForm();
    // Pinned because acl and expected point into this array and must not move before
    // SetSecurityInfo has read them.
    var pin = GCHandle.Alloc(binary, GCHandleType.Pinned);
    try {
      bool present, defaulted;
      IntPtr acl, expected = IntPtr.Zero;
      if (!GetSecurityDescriptorDacl(pin.AddrOfPinnedObject(), out present, out acl, out defaulted) || !present || acl == IntPtr.Zero)
        throw new System.Security.SecurityException("Missing transfer ACL.");
      if (owner && !GetSecurityDescriptorOwner(pin.AddrOfPinnedObject(), out expected, out defaulted))
        throw new System.Security.SecurityException("Missing transfer owner.");
      // The object type is SE_FILE_OBJECT (1); DACL_SECURITY_INFORMATION (4) with
      // PROTECTED_DACL_SECURITY_INFORMATION (0x80000000) replaces the list and blocks inheritance
      // from the parent; OWNER_SECURITY_INFORMATION (1) is added only when owner is true, and
      // otherwise expected stays zero.
      uint result = SetSecurityInfo(handle, 1, (uint)(0x80000000 | 0x4 | (owner ? 1 : 0)), expected, IntPtr.Zero, acl, IntPtr.Zero);
      if (result != 0) throw new System.ComponentModel.Win32Exception((int)result);
    } finally { pin.Free(); }
  }
  /// <summary>
  /// Builds a protected descriptor in which the system account, Administrators and the owner get
  /// full control, inherited by subfolders and files. With shared, Everyone gets data, attribute,
  /// traverse and read-permission rights on the folder itself but no Delete or ChangePermissions,
  /// plus an inherit-only Modify entry that applies only to the folder's children.
  /// </summary>
  private static DirectorySecurity DirectoryAcl(SecurityIdentifier owner, bool shared) {
    var security = new DirectorySecurity();
    // true, false: block inheritance and keep no copy of inherited rules.
    security.SetAccessRuleProtection(true, false);
    security.SetOwner(owner);
    foreach (var sid in new[] { SystemSid, AdminSid, owner })
      security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
    if (shared) {
      security.AddAccessRule(new FileSystemAccessRule(WorldSid,
        FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
        FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
        FileSystemRights.ReadPermissions, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
      security.AddAccessRule(new FileSystemAccessRule(WorldSid, FileSystemRights.Modify,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
    }
    return security;
  }
  /// <summary>
  /// Attaches the private descriptor at creation, so the new folder never carries inherited access.
  /// An existing folder (ERROR_ALREADY_EXISTS, 183) is accepted with its security untouched here;
  /// EnsureAt checks its owner and rewrites its DACL afterwards.
  /// </summary>
  private static void CreatePrivate(string path, SecurityIdentifier owner) {
    var binary = DirectoryAcl(owner, false).GetSecurityDescriptorBinaryForm();
    var pin = GCHandle.Alloc(binary, GCHandleType.Pinned);
    try {
      var attributes = new Attributes {
        length = Marshal.SizeOf(typeof(Attributes)), descriptor = pin.AddrOfPinnedObject(), inherit = false
      };
      if (!CreateDirectory(path, ref attributes) && Marshal.GetLastWin32Error() != 183)
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    } finally { pin.Free(); }
  }
  /// <summary>
  /// Reads only the owner from the handle and accepts the expected SID, the system account or
  /// Administrators; any other owner throws. The system allocates the descriptor, so it is freed
  /// with LocalFree once owner, which points into it, has been read.
  /// </summary>
  private static void CheckOwner(SafeFileHandle handle, SecurityIdentifier expected) {
    IntPtr owner, group, dacl, sacl, descriptor;
    uint result = GetSecurityInfo(handle, 1, 1, out owner, out group, out dacl, out sacl, out descriptor);
    if (result != 0) throw new System.ComponentModel.Win32Exception((int)result);
    try {
      var actual = new SecurityIdentifier(owner);
      if (!actual.Equals(expected) && !actual.Equals(SystemSid) && !actual.Equals(AdminSid))
        throw new System.Security.SecurityException("An existing transfer folder is not owned by Windows administrators.");
    } finally { LocalFree(descriptor); }
  }
  internal static Lease Ensure() { return EnsureAt(Root, AdminSid); }
  private static Lease EnsureAt(string root, SecurityIdentifier owner) {
    // After creation every step goes through a handle, so a path replaced by a link in the
    // meantime fails in Open instead of being relabeled.
    CreatePrivate(root, owner);
    SafeFileHandle rootHandle = null, stageHandle = null;
    try {
      rootHandle = Open(root, true);
      CheckOwner(rootHandle, owner);
      var stage = Path.Combine(root, StageName);
      CreatePrivate(stage, owner);
      stageHandle = Open(stage, true);
      CheckOwner(stageHandle, owner);
      // Staging is reset to the private list before the root is opened to Everyone, so the root is
      // never shared while a pre-existing staging folder still has an unchecked DACL.
      Apply(stageHandle, DirectoryAcl(owner, false), true);
      // Hidden only affects directory listings, not access.
      File.SetAttributes(stage, File.GetAttributes(stage) | FileAttributes.Hidden);
      Apply(rootHandle, DirectoryAcl(owner, true), true);
      // While the Lease holds the default-mode handles, others cannot delete or rename either
      // folder.
      return new Lease(rootHandle, stageHandle);
    } catch {
      // No Lease has taken the handles yet, so they are released here.
      if (stageHandle != null) stageHandle.Dispose();
      if (rootHandle != null) rootHandle.Dispose();
      throw;
    }
  }
  internal static void ShareCompleted(string file) { ShareAt(Root, file, AdminSid); }
  private static void ShareAt(string root, string file, SecurityIdentifier owner) {
    // Both paths are made absolute first, so ".." segments cannot escape. The parent must equal
    // staging (case-insensitive) and the name must be ".s2s-", 32 lowercase hex digits and
    // ".part", which is the shape Guid "N" produces.
    var stage = Path.Combine(Path.GetFullPath(root), StageName);
    var absolute = Path.GetFullPath(file);
    if (!string.Equals(Path.GetDirectoryName(absolute), stage, StringComparison.OrdinalIgnoreCase) ||
        !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(absolute), "^\\.s2s-[a-f0-9]{32}\\.part$"))
      throw new System.Security.SecurityException("Invalid staged transfer file.");
    // Root and staging are opened in inspect mode so that neither may be a link, and the file is
    // opened in default mode, which refuses reparse points and extra hard links; all three handles
    // stay open while the DACL is written.
    using (var rootHandle = Open(root, true, true))
    using (var stageHandle = Open(stage, true, true))
    using (var fileHandle = Open(absolute, false)) {
      // The file gets a protected list: full control for the system account, Administrators and
      // owner, and Modify for Everyone. Apply runs with false, so the file's owner stays as it is.
      var security = new FileSecurity();
      security.SetAccessRuleProtection(true, false);
      foreach (var sid in new[] { SystemSid, AdminSid, owner })
        security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
      security.AddAccessRule(new FileSystemAccessRule(WorldSid, FileSystemRights.Modify, AccessControlType.Allow));
      Apply(fileHandle, security, false);
    }
  }
  /// <summary>
  /// Uses a fresh temp folder owned by the current user, so the production root is not used, and
  /// throws SecurityException at the first failed check.
  /// </summary>
  internal static void SelfTest() {
    var baseRoot = Path.Combine(Path.GetTempPath(), "s2s-transfer-acl-" + Guid.NewGuid().ToString("N"));
    var owner = WindowsIdentity.GetCurrent().User;
    try {
      using (EnsureAt(baseRoot, owner)) {
        var directory = Directory.GetAccessControl(baseRoot).GetAccessRules(true, true, typeof(SecurityIdentifier));
        bool readWrite = false, unsafeAccess = false;
        // Only the Everyone entries that apply to the folder itself count: at least one needs
        // WriteData and none may carry Delete or ChangePermissions; the inherit-only Modify entry
        // is skipped because it grants nothing on the folder.
        foreach (FileSystemAccessRule rule in directory) {
          if (rule.IdentityReference.Value != WorldSid.Value ||
              (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
          readWrite |= (rule.FileSystemRights & FileSystemRights.WriteData) != 0;
          unsafeAccess |= (rule.FileSystemRights &
                           (FileSystemRights.Delete | FileSystemRights.ChangePermissions)) != 0;
        }
        if (!readWrite || unsafeAccess) throw new System.Security.SecurityException("Public folder access regression.");
        var stage = Path.Combine(baseRoot, StageName);
        foreach (FileSystemAccessRule rule in Directory.GetAccessControl(stage).GetAccessRules(true, true, typeof(SecurityIdentifier)))
          if (rule.IdentityReference.Value == WorldSid.Value) throw new System.Security.SecurityException("Staging is public.");
        // Named to match the pattern that ShareAt enforces.
        var fixture = Path.Combine(stage, ".s2s-" + Guid.NewGuid().ToString("N") + ".part");
        File.WriteAllText(fixture, "transfer fixture");
        ShareAt(baseRoot, fixture, owner);
        bool publicModify = false;
        foreach (FileSystemAccessRule rule in File.GetAccessControl(fixture).GetAccessRules(true, true, typeof(SecurityIdentifier)))
          if (rule.IdentityReference.Value == WorldSid.Value && (rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify)
            publicModify = true;
        if (!publicModify) throw new System.Security.SecurityException("Completed file is not shared.");
        var rejected = false;
        // A path directly under the root fails the parent check before anything is opened, so a
        // SecurityException is the expected outcome here.
        try { ShareAt(baseRoot, Path.Combine(baseRoot, "outside.part"), owner); }
        catch (System.Security.SecurityException) { rejected = true; }
        if (!rejected) throw new System.Security.SecurityException("Publish path escaped staging.");
      }
    } finally { if (Directory.Exists(baseRoot)) Directory.Delete(baseRoot, true); }
    Console.WriteLine("Transfer folder ACL self-test passed: Everyone access, protected staging and constrained publish; production folder untouched.");
  }
  /// <summary>
  /// Owns the two handles from EnsureAt; Dispose closes staging, then root, and clears both, so a
  /// second Dispose does nothing.
  /// </summary>
  internal sealed class Lease : IDisposable {
    private SafeFileHandle root, stage;
    internal Lease(SafeFileHandle r, SafeFileHandle s) { root = r; stage = s; }
    public void Dispose() { if (stage != null) stage.Dispose(); if (root != null) root.Dispose(); stage = root = null; }
  }
  private static readonly SecurityIdentifier SystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
  private static readonly SecurityIdentifier AdminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
  private static readonly SecurityIdentifier WorldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
  /// <summary>
  /// Mirrors SECURITY_ATTRIBUTES; length must hold its own marshaled size.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Attributes {
    public int length; public IntPtr descriptor;
    [MarshalAs(UnmanagedType.Bool)] public bool inherit;
  }
  /// <summary>
  /// Mirrors BY_HANDLE_FILE_INFORMATION; the fields must keep this order because Open reads
  /// attributes and links from it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Info {
    public uint attributes; public System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, written; public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
  }
}
