/*
 * Saves, reads and deletes a generic credential in Windows Credential Manager through advapi32,
 * keyed by a target name and holding the value as UTF-8 bytes. Each method manages the native
 * memory of its own call. Save pins the bytes and allocates the target name, then frees both in a
 * finally block. Read releases the buffer from CredRead with CredFree. A missing credential is not
 * an error: Read returns null and Delete does nothing.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace InterviewPractice.Infrastructure.Configuration;

public sealed class WindowsCredentialStore
{
    private const uint GenericCredential = 1;
    private const uint PersistLocalMachine = 2;
    private const int NotFound = 1168;

    /// <summary>
    /// Field order and types follow the Win32 CREDENTIALW layout, so CredWrite can read this struct
    /// and PtrToStructure can read CredRead's buffer; reordering fields breaks both.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    /// <summary>
    /// With CharSet.Unicode the wide-character entry point is bound, which matches the Unicode
    /// target name.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string targetName, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string targetName, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr credential);

    public void Save(string targetName, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Pinned so the garbage collector cannot move the array while CredWrite reads from its
        // address.
        var blob = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        var credential = new NativeCredential
        {
            CredentialBlob = blob.AddrOfPinnedObject(),
            CredentialBlobSize = (uint)bytes.Length,
            TargetName = Marshal.StringToCoTaskMemUni(targetName),
            Type = GenericCredential,
            Persist = PersistLocalMachine
        };

        try
        {
            // On failure the exception carries the Win32 error code kept by SetLastError.
            if (!CredWrite(ref credential, 0))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    "Windows Credential Manager could not save the API key.");
        }
        finally
        {
            // Runs whether or not CredWrite succeeded, so neither the name allocation nor the pin
            // outlives the call.
            Marshal.FreeCoTaskMem(credential.TargetName);
            blob.Free();
        }
    }

    public string? Read(string targetName)
    {
        // On success CredRead returns a buffer it allocated, which the finally block below hands
        // to CredFree.
        if (!CredRead(targetName, GenericCredential, 0, out var credentialPointer))
        {
            var error = Marshal.GetLastWin32Error();
            // A missing credential returns null instead of throwing; any other error throws.
            if (error == NotFound) return null;
            throw new System.ComponentModel.Win32Exception(error, "Windows Credential Manager could not read the API key.");
        }

        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(credentialPointer);
            // A stored value with no bytes also reads as null.
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0) return null;
            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            // Surrounding whitespace is trimmed, so a value saved with a trailing newline reads
            // back without it.
            return Encoding.UTF8.GetString(bytes).Trim();
        }
        finally
        {
            CredFree(credentialPointer);
        }
    }

    public void Delete(string targetName)
    {
        // Deleting a credential that does not exist is not an error, so Delete can be called
        // repeatedly.
        if (!CredDelete(targetName, GenericCredential, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != NotFound)
                throw new System.ComponentModel.Win32Exception(error, "Windows Credential Manager could not remove the API key.");
        }
    }
}
