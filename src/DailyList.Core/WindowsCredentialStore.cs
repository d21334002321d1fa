/*
 * Stores one account session in Windows Credential Manager under a fixed target name as a generic
 * credential. The account id goes in the user name and the token, as UTF-8 bytes, goes in the
 * credential blob. Save, Read and Delete all address that single entry, so saving a second session
 * replaces the first.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DailyList.Core;

public sealed class WindowsCredentialStore
{
    private const string TargetName = "PriteVel.DailyList.Session";
    private const uint GenericCredential = 1;
    private const uint PersistLocalMachine = 2;

    /// <summary>
    /// Sequential layout with Unicode strings follows the Win32 CREDENTIAL structure's field order.
    /// PtrToStructure in Read relies on this.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite([In] ref NativeCredential credential, uint flags);
    [DllImport("advapi32", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32", EntryPoint = "CredDelete", SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(nint buffer);

    /// <summary>
    /// The token bytes are copied into unmanaged memory for the blob. The finally block zeroes the
    /// managed copy and frees that memory whether CredWrite succeeds or throws.
    /// </summary>
    public void Save(AccountSession session)
    {
        var bytes = Encoding.UTF8.GetBytes(session.Token);
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new NativeCredential
            {
                Type = GenericCredential,
                TargetName = TargetName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
                UserName = session.AccountId
            };
            if (!CredWrite(ref credential, 0))
            {
                throw new InvalidOperationException("Windows Credential Manager could not save the Daily List session.");
            }
        }
        finally
        {
            Array.Clear(bytes);
            Marshal.FreeCoTaskMem(blob);
        }
    }

    public AccountSession? Read()
    {
        // A failed read, including an entry that does not exist, is reported as no session rather
        // than an error.
        if (!CredRead(TargetName, GenericCredential, 0, out var credentialPointer))
        {
            return null;
        }

        try
        {
            var native = Marshal.PtrToStructure<NativeCredential>(credentialPointer);
            // An entry with no blob or a blank user name is treated as absent.
            if (native.CredentialBlob == IntPtr.Zero || string.IsNullOrWhiteSpace(native.UserName))
            {
                return null;
            }

            var bytes = new byte[native.CredentialBlobSize];
            Marshal.Copy(native.CredentialBlob, bytes, 0, bytes.Length);
            try
            {
                return new AccountSession(native.UserName, Encoding.UTF8.GetString(bytes));
            }
            finally
            {
                Array.Clear(bytes);
            }
        }
        finally
        {
            // CredRead allocates the returned buffer, so it is released with CredFree, not the
            // Marshal free methods.
            CredFree(credentialPointer);
        }
    }

    /// <summary>
    /// The CredDelete result is ignored, so deleting when no entry exists does nothing.
    /// </summary>
    public void Delete() => CredDelete(TargetName, GenericCredential, 0);
}
