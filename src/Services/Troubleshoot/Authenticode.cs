/*
 * Checks a file's Authenticode signature through the Windows trust API and, when the signature is
 * valid, reads the signer's common name from the certificate embedded in the file. Verify copies
 * the path and a file-info structure into unmanaged memory, calls WinVerifyTrust once to verify
 * and once more to close the verification state, and frees both buffers in a finally block. On
 * success, ReadSigner hands the certificate subject to CommonName, which uses SplitSubject to
 * split it at commas outside quotes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace JalsaRen.Launcher.Services.Troubleshoot;

/// <summary>
/// Authenticode check via WinVerifyTrust. <see cref="Verify"/> answers whether the file carries a valid
/// signature and by whom; the caller decides what to make of the signer.
/// </summary>
public static partial class Authenticode
{
    /// <summary>Expected publisher name.</summary>
    private const string ExpectedSigner = "Microsoft Corporation";

    /// <summary>True if the signer name, trimmed, equals the expected publisher exactly.</summary>
    public static bool IsMicrosoftSigner(string signer) => string.Equals(signer?.Trim(), ExpectedSigner, StringComparison.Ordinal);

    /// <summary>
    /// Passed by ref, so each call copies it into a local first.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Field order and sequential layout must match the native structure, because cbStruct reports
    /// the marshalled size to the API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;                 // WINTRUST_FILE_INFO ptr (choice = FILE)
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateVerify = 1;
    private const uint WtdStateClose = 2;
    private const uint WtdRevocationCheckNone = 0x10;
    private const uint WtdCacheOnlyUrlRetrieval = 0x1000; // no network retrieval

    [LibraryImport("wintrust.dll", SetLastError = false)]
    private static partial int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WintrustData data);

    /// <summary>
    /// Checks the signature from cache only, without revocation checks. The state handle opened by the
    /// verify call is released with a close call.
    /// </summary>
    public static SignatureResult Verify(string path)
    {
        if (!OperatingSystem.IsWindows())
            return new SignatureResult(false, null, "not windows");
        if (!File.Exists(path))
            return new SignatureResult(false, null, "file not found");

        // Allocated before the try because the finally always frees it.
        IntPtr pathPtr = Marshal.StringToHGlobalUni(path);
        IntPtr filePtr = IntPtr.Zero;
        WintrustData wtd = default;
        // Becomes true once the verify call has returned, so the finally knows a close call is
        // needed.
        bool stateOpen = false;
        try
        {
            WintrustFileInfo info = new()
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                pcwszFilePath = pathPtr,
            };
            // WintrustData holds only a pointer to the file info, so the struct is copied into its
            // own unmanaged buffer.
            filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(info, filePtr, false);

            wtd = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = filePtr,
                dwStateAction = WtdStateVerify,
                dwProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
            };

            Guid action = GenericVerifyV2;
            int hr = WinVerifyTrust((IntPtr)(-1), ref action, ref wtd);
            // Set whatever the result, so the close call also runs after a failed verification.
            stateOpen = true;
            // Any non-zero result counts as invalid and is shown as unsigned hex, e.g. -1 becomes
            // 0xFFFFFFFF.
            if (hr != 0)
                return new SignatureResult(false, null, $"WinVerifyTrust 0x{(uint)hr:X8}");

            // A failure while reading the certificate is caught below and becomes an invalid
            // result with the exception message.
            return new SignatureResult(true, ReadSigner(path), null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or Win32Exception
            or IOException or CryptographicException)
        {
            return new SignatureResult(false, null, ex.Message);
        }
        finally
        {
            if (stateOpen)
            {
                // The same wtd is reused so that the hWVTStateData value filled in by the verify
                // call is passed back for release.
                wtd.dwStateAction = WtdStateClose;
                Guid action = GenericVerifyV2;
                WinVerifyTrust((IntPtr)(-1), ref action, ref wtd);
            }
            // Still zero if an exception was thrown before the allocation.
            if (filePtr != IntPtr.Zero)
                Marshal.FreeHGlobal(filePtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>Common name of the signing certificate's subject.</summary>
    private static string ReadSigner(string path)
    {
        using X509Certificate2 cert = new(X509Certificate.CreateFromSignedFile(path));
        return CommonName(cert.Subject);
    }

    /// <summary>Common name (CN) from a subject DN string, e.g. <c>CN=Microsoft Corporation, O=..., C=...</c> → <c>Microsoft Corporation</c>.</summary>
    public static string CommonName(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
            return null;
        foreach (string part in SplitSubject(subject))
        {
            string trimmed = part.Trim();
            // For the subject CN="Doe, J", O=X the first part is CN="Doe, J", and this returns
            // Doe, J.
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim().Trim('"');
        }
        // A subject with no CN part, such as O=X, C=Y, returns null.
        return null;
    }

    /// <remarks>Splits at commas outside double quotes.</remarks>
    private static IEnumerable<string> SplitSubject(string subject)
    {
        StringBuilder sb = new();
        bool quoted = false;
        foreach (char c in subject)
        {
            // The quote is toggled and also appended, so the quotes stay in the part and
            // CommonName strips them.
            if (c == '"')
                quoted = !quoted;
            // Adjacent commas still produce an empty part, which CommonName skips.
            if (c == ',' && !quoted)
            {
                yield return sb.ToString();
                sb.Clear();
            }
            else
                sb.Append(c);
        }
        // Text after the last comma is only emitted if non-empty, so a trailing comma adds no
        // empty part.
        if (sb.Length > 0)
            yield return sb.ToString();
    }
}
