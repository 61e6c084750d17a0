using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FentaTec.Rendering.Streamline;

/// <summary>Proves a module is signed by the party the build asked for before it is loaded.</summary>
internal static partial class SignedModule
{
    /// <summary>
    /// Custom status codes live in the 0xE... range so they cannot collide with a WinVerifyTrust
    /// result; Describe maps them back to text, so the two values must stay in step.
    /// </summary>
    public const int SignerIsNotNvidia = unchecked((int)0xE0000001);
    public const int SignerIsNotMicrosoft = unchecked((int)0xE0000002);

    /// <summary>
    /// Files in the module folder that are not Streamline modules but Microsoft's runtime.
    /// Each must be signed by Microsoft, or it is refused on its own.
    /// </summary>
    private static readonly HashSet<string> MicrosoftRuntime = new(StringComparer.OrdinalIgnoreCase)
    {
        "msvcp140.dll",
        "msvcp140_1.dll",
        "msvcp140_2.dll",
        "vcruntime140.dll",
        "vcruntime140_1.dll",
        "concrt140.dll",
        "WinPixEventRuntime.dll",
    };

    /// <summary>
    /// Values mirror the WINTRUST_DATA constants from wintrust.h; WtdUiNone keeps verification from
    /// ever showing a dialog.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;

    /// <summary>
    /// WinTrust normally checks an Authenticode certificate against a revocation list it fetches from
    /// the signer over HTTP. The check here is about identity, not about whether the certificate has
    /// since been revoked, and fetching the list would stall a launch on a certificate authority.
    /// </summary>
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    /// <summary>
    /// Signer subject markers. NVIDIA's builds carry "O=NVIDIA Corporation"; the Microsoft runtime
    /// carries "O=Microsoft Corporation". The locale-independent O= is matched so a non-English
    /// Subject still passes.
    /// </summary>
    private const string NvidiaPublisher = "O=NVIDIA Corporation";
    private const string MicrosoftPublisher = "O=Microsoft Corporation";

    /// <summary>
    /// Sequential layout must match WINTRUST_DATA member for member, because CbStruct tells
    /// WinTrust how much of the struct to read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint CbStruct;
        public nint PPolicyCallbackData;
        public nint PSipClientData;
        public uint DwUiChoice;
        public uint FdwRevocationChecks;
        public uint DwUnionChoice;
        public nint PFile;
        public uint DwStateAction;
        public nint HWvtStateData;
        public nint PwszUrlReference;
        public uint DwProvFlags;
        public uint DwUiContext;
        public nint PSignatureSettings;
    }

    /// <summary>
    /// Mirrors WINTRUST_FILE_INFO; HFile and PgKnownSubject stay zero so WinTrust opens the file by
    /// path and picks the subject type itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint CbStruct;
        public nint PcwszFilePath;
        public nint HFile;
        public nint PgKnownSubject;
    }

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// WinVerifyTrust returns zero for a trusted file and an HRESULT-style code otherwise, which
    /// IsTrusted passes out as status.
    /// </summary>
    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint window, ref Guid action, ref WintrustData data);

    /// <summary>True when <paramref name="path"/> verifies against the Authenticode chain and its signer is the one expected for its name.</summary>
    public static bool IsTrusted(string path, out int status)
    {
        // Status is zero on the early returns, so a caller cannot tell a missing or relative path
        // from a non-Windows host by status alone.
        status = 0;
        if (!OperatingSystem.IsWindows())
            return false;
        // A relative path would be resolved against the current directory, so only rooted paths
        // that exist are verified.
        if (!Path.IsPathRooted(path) || !File.Exists(path))
            return false;

        // First the identity-agnostic chain check, so a tampered, unsigned or expired file is
        // rejected with the Authenticode result rather than with our own diagnosis.
        status = Verify(path);
        if (status != 0)
            return false;

        // A module that is signed by someone else is exactly as dangerous as an unsigned one.
        // Most modules are NVIDIA's, some are Microsoft runtime, and each must be signed by who it is.
        string expected = ExpectedPublisher(Path.GetFileName(path));
        if (!IsSignedBy(path, expected))
        {
            // The status names the publisher that was expected, so Describe can say which signer
            // was missing.
            status = expected == NvidiaPublisher ? SignerIsNotNvidia : SignerIsNotMicrosoft;
            return false;
        }
        return true;
    }

    /// <summary>NVIDIA for anything that is not known Microsoft runtime, Microsoft for that runtime.</summary>
    internal static string ExpectedPublisher(string fileName)
        => MicrosoftRuntime.Contains(fileName) ? MicrosoftPublisher : NvidiaPublisher;

    /// <summary>
    /// Whether a folder may be loaded as a whole: every DLL in it verifies, and the
    /// folder holds at least one Streamline module — an emptied folder is not a trusted folder.
    /// </summary>
    public static bool IsFolderTrusted(string directory, out string? refused)
    {
        refused = null;
        if (!OperatingSystem.IsWindows())
        {
            refused = "Authenticode is a Windows facility";
            return false;
        }
        if (!Path.IsPathRooted(directory) || !Directory.Exists(directory))
        {
            refused = $"'{directory}' is not a folder";
            return false;
        }

        // Not only the Streamline modules: a copy of the Microsoft runtime sits next to
        // them and is loaded too, so every DLL in the folder is checked.
        bool any = false;
        // Only the top directory is scanned, so DLLs in subfolders are neither checked nor counted
        // toward the Streamline requirement.
        foreach (string path in Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(path);
            // Set before the trust check, but the loop returns on the first refused file, so any
            // matters only when every DLL passed.
            any |= IsStreamlineModule(name);
            if (!IsTrusted(path, out int status))
            {
                refused = $"{name}: {Describe(status)}";
                return false;
            }
        }
        // An empty folder, or one holding only Microsoft runtime, would otherwise pass vacuously.
        if (!any)
        {
            refused = "it holds none of the Streamline modules";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Name prefixes decide what counts as a Streamline module; for example "sl.interposer.dll" and
    /// "nvngx_dlss.dll" match, "msvcp140.dll" does not.
    /// </summary>
    internal static bool IsStreamlineModule(string fileName) =>
        fileName.StartsWith("sl.", StringComparison.OrdinalIgnoreCase) ||
        fileName.StartsWith("nvngx_", StringComparison.OrdinalIgnoreCase) ||
        fileName.Equals("NvLowLatencyVk.dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>Maps a WinVerifyTrust result onto something a person can act on.</summary>
    public static string Describe(int status) => unchecked((uint)status) switch
    {
        0 => "trusted",
        0x800B0100 => "it carries no signature",
        0x800B0101 => "its certificate has expired",
        0x800B0109 => "its certificate does not chain to a trusted root",
        0x800B010C => "its certificate was revoked",
        0x80070003 => "the file could not be read",
        0xE0000001 => "it is validly signed, but not by NVIDIA",
        0xE0000002 => "it is validly signed, but not by Microsoft",
        _ => $"the trust provider reported 0x{(uint)status:X8}",
    };

    private static bool IsSignedBy(string path, string publisher)
    {
        try
        {
            // X509Certificate.CreateFromSignedFile is a parsing helper, not a trust decision, which
            // is why WinVerifyTrust runs first and this only reads what it has already accepted.
            using var certificate = X509Certificate.CreateFromSignedFile(path);

            // The leaf's Subject names the signer; a file without a readable certificate is refused.
            string organisation = publisher["O=".Length..];
            return new X500DistinguishedName(certificate.Subject).EnumerateRelativeDistinguishedNames()
                .Any(rdn => !rdn.HasMultipleElements
                    && rdn.GetSingleElementType().Value == "2.5.4.10"
                    && string.Equals(rdn.GetSingleElementValue(), organisation, StringComparison.Ordinal));
        }
        catch (CryptographicException)
        {
            // An unsigned file or one whose signature cannot be parsed throws here and is treated
            // as not signed by the publisher.
            return false;
        }
    }

    /// <summary>
    /// The path is pinned so the pointer given to WinTrust stays valid for both the verify and the
    /// close call.
    /// </summary>
    private static unsafe int Verify(string path)
    {
        Guid action = WintrustActionGenericVerifyV2;

        fixed (char* pathChars = path)
        {
            WintrustFileInfo fileInfo = new()
            {
                CbStruct = (uint)sizeof(WintrustFileInfo),
                PcwszFilePath = (nint)pathChars,
            };
            WintrustData data = new()
            {
                CbStruct = (uint)sizeof(WintrustData),
                DwUiChoice = WtdUiNone,
                FdwRevocationChecks = WtdRevokeNone,
                DwUnionChoice = WtdChoiceFile,
                DwStateAction = WtdStateActionVerify,
                // Chain revocation is checked from the cache only: no network access during verification.
                DwProvFlags = WtdCacheOnlyUrlRetrieval,
                PFile = (nint)(&fileInfo),
            };

            // A window handle of -1 (INVALID_HANDLE_VALUE) asks WinTrust for no interactive UI.
            int result = WinVerifyTrust(unchecked((nint)(-1)), ref action, ref data);

            // WINTRUST_DATA requires an explicit close to release any state the verification allocated.
            data.DwStateAction = WtdStateActionClose;
            // The close result is ignored; only the verify result is returned.
            WinVerifyTrust(unchecked((nint)(-1)), ref action, ref data);
            return result;
        }
    }
}
