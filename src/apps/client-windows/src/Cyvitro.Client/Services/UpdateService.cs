/*
 * Checks a JSON release manifest over HTTPS for a newer desktop version, then downloads the listed
 * installer and starts it once size, SHA-256 and Windows code-signature checks pass. CheckAsync
 * reads and validates the manifest into an UpdateRelease. DownloadAndVerifyAsync streams that
 * release's installer to a temporary file, verifies it and renames it to its final name.
 * RunVerifiedInstaller repeats the size, hash and signature checks on that path before launching
 * it. Signature checks go through WindowsInstallerSignatureVerifier, which calls WinVerifyTrust
 * and then matches the signer certificate against TrustedSignerThumbprint.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using X509Certificates = System.Security.Cryptography.X509Certificates;

namespace Cyvitro.Client.Services;

/// <summary>Discovers and securely verifies Cyvitro desktop updates.</summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Must match the CompareVersion pattern, because every manifest version is compared against it
    /// and an unmatched string throws; it is also sent as the User-Agent suffix.
    /// </summary>
    public const string CurrentVersion = "0.20.0-alpha.10";
    public const string ManifestAddress = "https://cyvitro.com/download/windows/alpha.json";
    /// Leave empty only when no code-signing certificate is deployed. Installing a
    /// user-writable executable from a self-asserted hash is intentionally disabled.
    public const string TrustedSignerThumbprint = "";
    /// <summary>
    /// 700 MiB, i.e. 734,003,200 bytes; caps both the manifest's size_bytes and the number of bytes
    /// streamed during download.
    /// </summary>
    private const long MaxInstallerSize = 700L * 1024 * 1024;
    /// <summary>
    /// 32,768 bytes, checked against the declared Content-Length and again while reading, since
    /// that header can be absent.
    /// </summary>
    private const int MaxManifestBytes = 32 * 1024;
    private readonly HttpClient _client;

    public UpdateService()
    {
        // With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and throws, so bytes
        // come only from the address that passed IsAllowedDownloadUri.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        // The client-wide timeout is disabled; each request gets its own deadline from a linked
        // cancellation source: 12 seconds for the manifest, 20 minutes for the installer.
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("Cyvitro-Windows/" + CurrentVersion);
    }

    /// <summary>
    /// True only when the thumbprint is exactly 40 hex characters; both DownloadAndVerifyAsync and
    /// RunVerifiedInstaller refuse to act otherwise.
    /// </summary>
    public static bool CanInstallSignedUpdates =>
        Regex.IsMatch(TrustedSignerThumbprint, "^[A-Fa-f0-9]{40}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null for a 404 or a version not newer than CurrentVersion, and throws for any
    /// malformed or disallowed field, so null means no update rather than an error.
    /// </summary>
    public async Task<UpdateRelease?> CheckAsync(CancellationToken token = default)
    {
        // An environment variable, when set, replaces the built-in manifest address.
        var address = new Uri(Environment.GetEnvironmentVariable("CYVITRO_UPDATE_MANIFEST_URL") ?? ManifestAddress);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        cancellation.CancelAfter(TimeSpan.FromSeconds(12));
        using var response = await _client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } declared && declared > MaxManifestBytes)
        {
            throw new InvalidDataException("Guncelleme manifesti cok buyuk.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int count;
        // Checking before each write keeps memory bounded without Content-Length; e.g. 30,000
        // bytes buffered plus a 4,096-byte chunk gives 34,096, over 32,768, so it throws.
        while ((count = await stream.ReadAsync(chunk, cancellation.Token)) > 0)
        {
            if (buffer.Length + count > MaxManifestBytes)
            {
                throw new InvalidDataException("Manifest siniri asildi.");
            }

            buffer.Write(chunk, 0, count);
        }

        var raw = buffer.ToArray();
        // Skips a leading UTF-8 byte order mark so parsing starts at the JSON text.
        var offset = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;
        using var document = System.Text.Json.JsonDocument.Parse(raw.AsMemory(offset));
        var root = document.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new InvalidDataException("Manifest nesne olmali.");
        }

        if (!GetString(root, "channel").Equals("alpha", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Farkli guncelleme kanali.");
        }

        var version = GetString(root, "version");
        // Equal or older versions yield null; e.g. "0.20.0-alpha.9" against "0.20.0-alpha.10"
        // compares 9 with 10 and gives -1.
        if (CompareVersion(version, CurrentVersion) <= 0)
        {
            return null;
        }

        if (!Uri.TryCreate(GetString(root, "installer_url"), UriKind.Absolute, out var installerUri) ||
            !IsAllowedDownloadUri(installerUri))
        {
            throw new InvalidDataException("Guncelleme indirme adresi guvenilir degil.");
        }

        // Lowercased before the pattern check, so uppercase hex is accepted and stored in one
        // form.
        var sha256 = GetString(root, "sha256").ToLowerInvariant();
        if (!Regex.IsMatch(sha256, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException("SHA-256 gecersiz.");
        }

        // size_bytes must be an integer from 1024 to MaxInstallerSize; a fractional number or one
        // beyond Int64 fails TryGetInt64.
        if (!root.TryGetProperty("size_bytes", out var sizeNode) ||
            !sizeNode.TryGetInt64(out var size) || size is < 1024 or > MaxInstallerSize)
        {
            throw new InvalidDataException("Kurulum dosyasi boyutu gecersiz.");
        }

        // Notes are optional: missing or non-string becomes empty, and longer text is cut to 400
        // characters.
        var notes = root.TryGetProperty("notes", out var notesNode) && notesNode.ValueKind == System.Text.Json.JsonValueKind.String
            ? notesNode.GetString() ?? ""
            : "";
        return new UpdateRelease(version, installerUri, sha256, size, notes.Length > 400 ? notes[..400] : notes);
    }

    /// <summary>
    /// Reads a required string field and trims it; a missing key or any other JSON kind throws with
    /// the key in the message.
    /// </summary>
    private static string GetString(System.Text.Json.JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            throw new InvalidDataException("Manifest alani eksik: " + key);
        }

        return value.GetString()?.Trim() ?? "";
    }

    /// <summary>
    /// Requires https on the default port, no user info, and a host equal to one of the two names
    /// ignoring case; any other subdomain fails because the comparison is exact.
    /// </summary>
    internal static bool IsAllowedDownloadUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps &&
        uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 &&
        (string.Equals(uri.Host, "cyvitro.com", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(uri.Host, "www.cyvitro.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compares major.minor.patch with an optional -alpha.N suffix, returning negative, zero or
    /// positive; any other form, such as another prerelease label, throws.
    /// </summary>
    internal static int CompareVersion(string a, string b)
    {
        var pattern = new Regex("^(\\d{1,5})\\.(\\d{1,5})\\.(\\d{1,5})(?:-alpha\\.(\\d{1,5}))?$", RegexOptions.CultureInvariant);
        var left = pattern.Match(a);
        var right = pattern.Match(b);
        if (!left.Success || !right.Success)
        {
            throw new InvalidDataException("Taninmayan Windows surumu.");
        }

        // Parts are compared as integers, so 0.10.0 is newer than 0.9.0; at most five digits each
        // means int.Parse cannot overflow.
        for (var index = 1; index <= 3; index++)
        {
            var comparison = int.Parse(left.Groups[index].Value).CompareTo(int.Parse(right.Groups[index].Value));
            if (comparison != 0)
            {
                return comparison;
            }
        }

        var leftPrerelease = left.Groups[4].Success;
        var rightPrerelease = right.Groups[4].Success;
        if (leftPrerelease != rightPrerelease)
        {
            // A final release is newer than any prerelease with the same numeric version.
            return leftPrerelease ? -1 : 1;
        }

        // Both prerelease: compare N, e.g. alpha.11 against alpha.10 gives 1; neither prerelease:
        // the versions are equal.
        return leftPrerelease ? int.Parse(left.Groups[4].Value).CompareTo(int.Parse(right.Groups[4].Value)) : 0;
    }

    /// <summary>
    /// Returns the path of a verified installer or throws; on any failure the partial file is
    /// removed.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(
        UpdateRelease release,
        IProgress<int>? progress = null,
        CancellationToken token = default)
    {
        if (!CanInstallSignedUpdates)
        {
            throw new InvalidOperationException("Otomatik kurulum kod imzalama sertifikasi yapilandirilmadan kapali.");
        }

        // Rechecked here because UpdateRelease is a public record whose values need not come from
        // CheckAsync.
        if (!IsAllowedDownloadUri(release.InstallerUri))
        {
            throw new InvalidDataException("Guvenilmeyen indirme adresi.");
        }

        Directory.CreateDirectory(AppPaths.UpdatesDirectory);
        // Both file names derive from release.Version; a version accepted by CheckAsync holds only
        // digits, dots and the alpha suffix.
        var finalFile = Path.Combine(AppPaths.UpdatesDirectory, "CyvitroSetup-" + release.Version + "-win-x64.exe");
        var tempFile = Path.Combine(AppPaths.UpdatesDirectory, "CyvitroSetup-" + release.Version + ".part.exe");
        try
        {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancellation.CancelAfter(TimeSpan.FromMinutes(20));
            using var response = await _client.GetAsync(release.InstallerUri, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            response.EnsureSuccessStatusCode();
            // A declared length that differs from the manifest is rejected before any bytes are
            // written.
            if (response.Content.Headers.ContentLength is { } declared && declared != release.SizeBytes)
            {
                throw new InvalidDataException("Kurulum boyutu manifest ile eslesmiyor.");
            }

            // These streams close at the end of this block, before the signature check, so the
            // file is flushed and no longer held with FileShare.None when the verifier opens it.
            await using (var input = await response.Content.ReadAsStreamAsync(cancellation.Token))
            await using (var output = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
                try
                {
                    long received = 0;
                    int got;
                    while ((got = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellation.Token)) > 0)
                    {
                        received += got;
                        // Checked before writing, so no more than the declared size ever reaches
                        // disk.
                        if (received > release.SizeBytes || received > MaxInstallerSize)
                        {
                            throw new InvalidDataException("Kurulum dosyasi boyutu asildi.");
                        }

                        await output.WriteAsync(buffer.AsMemory(0, got), cancellation.Token);
                        sha.AppendData(buffer, 0, got);
                        // Percentage of the declared size; e.g. 367,001,600 of 734,003,200 bytes
                        // reports 50. CheckAsync keeps SizeBytes at least 1024.
                        progress?.Report((int)(received * 100 / release.SizeBytes));
                    }

                    // A stream that ends early is rejected even if the bytes read so far were
                    // fine.
                    if (received != release.SizeBytes)
                    {
                        throw new InvalidDataException("Kurulum dosyasi eksik indi.");
                    }

                    var actual = sha.GetHashAndReset();
                    // Decoding the hex back to 32 bytes lets the hash be compared as raw bytes in
                    // fixed time.
                    var expected = Convert.FromHexString(release.Sha256);
                    if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                    {
                        throw new InvalidDataException("Kurulum dosyasi SHA-256 dogrulamasi basarisiz.");
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }

            // The code-signature check runs on the same bytes on disk that the hash covered.
            if (!WindowsInstallerSignatureVerifier.IsTrusted(tempFile, TrustedSignerThumbprint))
            {
                throw new InvalidDataException("Windows imzasi veya Cyvitro yayinci sertifikasi dogrulanamadi.");
            }

            // Overwrite replaces an earlier download of the same version.
            File.Move(tempFile, finalFile, overwrite: true);
            return finalFile;
        }
        catch
        {
            // Any failure, including cancellation, deletes the partial file; errors while deleting
            // are swallowed so the original exception is rethrown.
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Repeats the size, hash and signature checks on the file at path, since it may have changed
    /// after download, and reports a mismatch as false instead of throwing.
    /// </summary>
    public static bool RunVerifiedInstaller(string path, UpdateRelease release)
    {
        if (!CanInstallSignedUpdates || !File.Exists(path) || new FileInfo(path).Length != release.SizeBytes)
        {
            return false;
        }

        using (var stream = File.OpenRead(path))
        {
            var actual = System.Security.Cryptography.SHA256.HashData(stream);
            var expected = Convert.FromHexString(release.Sha256);
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                return false;
            }
        }

        if (!WindowsInstallerSignatureVerifier.IsTrusted(path, TrustedSignerThumbprint))
        {
            return false;
        }

        // Shell execution starts the executable; the result is false if no process object is
        // returned.
        return Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)!,
        }) is not null;
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => _client.Dispose();
}

/// <summary>
/// Produced by CheckAsync after validation: Sha256 is 64 lowercase hex characters and SizeBytes
/// lies between 1024 and MaxInstallerSize.
/// </summary>
public sealed record UpdateRelease(string Version, Uri InstallerUri, string Sha256, long SizeBytes, string Notes);

internal static class WindowsInstallerSignatureVerifier
{
    /// <summary>
    /// Action identifier passed to WinVerifyTrust to select its generic verification policy.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WtdUiNone = 2;
    /// <summary>
    /// Revocation is checked along the whole certificate chain, while the provider flag below
    /// leaves the root out of that check.
    /// </summary>
    private const uint WtdRevokeWholeChain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdRevocationCheckChainExcludeRoot = 0x00000080;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid actionId, IntPtr data);

    /// <summary>
    /// False on non-Windows systems, for a malformed thumbprint, when WinVerifyTrust reports any
    /// failure, when the signer thumbprint differs, or when any step throws.
    /// </summary>
    public static bool IsTrusted(string path, string requiredThumbprint)
    {
        if (!OperatingSystem.IsWindows() || !Regex.IsMatch(requiredThumbprint, "^[a-fA-F0-9]{40}$"))
        {
            return false;
        }

        var fileInfoPtr = IntPtr.Zero;
        var trustDataPtr = IntPtr.Zero;
        try
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = path
            };
            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // StructureToPtr copies the path into a native string owned by this block, which
            // DestroyStructure later frees.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var trustData = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeWholeChain,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPtr,
                dwProvFlags = WtdRevocationCheckChainExcludeRoot
            };
            trustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPtr, false);

            var action = WinTrustActionGenericVerifyV2;
            // Zero means the signature and chain were trusted; any nonzero status rejects the
            // file.
            if (WinVerifyTrust(IntPtr.Zero, ref action, trustDataPtr) != 0)
            {
                return false;
            }

            // Reads the signer certificate from the file's signature and compares its thumbprint
            // with the required one, ignoring case.
            using var cert = new X509Certificates.X509Certificate2(
                X509Certificates.X509Certificate.CreateFromSignedFile(path));
            return string.Equals(cert.Thumbprint, requiredThumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; a failure while logging is swallowed so the
            // method still returns false.
            try { AppLog.Write("Windows installer signature rejected: " + ex.GetType().Name); } catch { }
            return false;
        }
        finally
        {
            if (trustDataPtr != IntPtr.Zero) Marshal.FreeHGlobal(trustDataPtr);
            if (fileInfoPtr != IntPtr.Zero)
            {
                // Frees the native path string before the block itself; freeing only the block
                // would leave that string allocated.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }

    /// <summary>
    /// Field order and widths must follow the native WINTRUST_DATA layout; fields not set in
    /// IsTrusted stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Native file descriptor that WinTrustData.pFile points to; the path is marshalled as a wide
    /// string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
