/*
 * Keeps the refresh token in the Windows Credential Manager as one generic credential under a
 * fixed target name, through P/Invoke to advapi32. Saving encodes the token as UTF-16 into
 * unmanaged memory and hands it to CredWrite, which replaces any earlier entry with that target.
 * Reading copies the blob out of the buffer CredRead returns and then frees that buffer with
 * CredFree. Deleting treats a missing entry as nothing to do.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Cyvitro.Client.Services;

public sealed class CredentialStore
{
    private const string Target = "Cyvitro.Client.RefreshToken";
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;

    /// <summary>
    /// Field order and types mirror the Win32 CREDENTIAL structure so the marshaller lays it out as
    /// the native API expects; reordering or retyping a field breaks both writing and reading.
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
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite([In] ref NativeCredential userCredential, [In] uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree([In] IntPtr buffer);

    public void SaveRefreshToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("Refresh token boş olamaz.");
        var bytes = Encoding.Unicode.GetBytes(token);
        // Unicode encoding takes two bytes per UTF-16 code unit, so this 5120-byte cap allows
        // about 2560 characters.
        if (bytes.Length > 5 * 1024) throw new InvalidOperationException("Credential verisi çok büyük.");
        // The blob lives in unmanaged memory because the struct carries only a pointer to it; the
        // finally block frees it after CredWrite returns, whether the write succeeded or not.
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = Target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName
            };
            if (!CredWrite(ref cred, 0))
            {
                // SetLastError on the import keeps the native error code available here, so the
                // exception carries the reason CredWrite failed.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            if (blob != IntPtr.Zero) Marshal.FreeCoTaskMem(blob);
        }
    }

    public string? ReadRefreshToken()
    {
        // Any read failure, including no stored token, gives null rather than an exception.
        if (!CredRead(Target, CredTypeGeneric, 0, out var ptr)) return null;
        try
        {
            var cred = Marshal.PtrToStructure<NativeCredential>(ptr);
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0) return null;
            var buffer = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, buffer, 0, buffer.Length);
            // Trailing NUL characters are stripped in case the stored blob ended with a
            // terminator.
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }
        finally
        {
            CredFree(ptr);
        }
    }

    public void DeleteRefreshToken()
    {
        if (!CredDelete(Target, CredTypeGeneric, 0))
        {
            var err = Marshal.GetLastWin32Error();
            // Not found means nothing was stored, so only other error codes are logged; this
            // method never throws on a failed delete.
            const int ERROR_NOT_FOUND = 1168;
            if (err != ERROR_NOT_FOUND) AppLog.Write("Credential delete error: " + err);
        }
    }
}
