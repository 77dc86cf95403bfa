/*
 * Lists and looks up signing certificates in the current user's personal Windows store, and frames
 * JSON messages for a Native Messaging host. WindowsCertStore opens the store read-only, filters
 * entries through CertStoreService.IsEligible, and for listing also drops certificates whose
 * subject equals their issuer and probes each private key silently to set Present.
 * CertStoreService turns a certificate into CertInfo by splitting its multi-line formatted
 * distinguished name into name/value pairs and taking the CN and UID attributes. NativeFraming
 * reads and writes each message as a 4-byte little-endian length followed by UTF-8 JSON, rejecting
 * lengths outside 1..1 MB in both directions.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace JalvoVel.Host;

/// <summary>
/// Value object representing a single USB token certificate exposed via Native Messaging.
/// </summary>
public sealed record CertInfo(
    [property: JsonPropertyName("subjectCN")] string SubjectCN,
    [property: JsonPropertyName("mstOrCccd")] string MstOrCccd,
    [property: JsonPropertyName("issuerCN")] string IssuerCN,
    [property: JsonPropertyName("serialHex")] string SerialHex,
    [property: JsonPropertyName("notAfter")] string NotAfter,
    [property: JsonPropertyName("thumbprint")] string Thumbprint,
    [property: JsonPropertyName("present")] bool Present = true);

/// <summary>
/// Windows certificate store implementation. Enumerates eligible CurrentUser\My certificates and
/// probes key availability (silent) so the caller can mark removed tokens without disturbing signing state.
/// </summary>
public sealed class WindowsCertStore : ICertStore
{
    /// <summary>
    /// Values used by IsTokenPresentSilent: the first two are OR-ed into the acquire flags,
    /// CertNCryptKeySpec is compared with the returned key spec to choose the release call, and
    /// NteSilentContext is compared with the last Win32 error after a failed acquire.
    /// </summary>
    private const uint CryptAcquireSilentFlag = 0x00000040;
    private const uint CryptAcquireAllowNCryptKeyFlag = 0x00010000;
    private const uint CertNCryptKeySpec = 0xFFFFFFFF;
    private const int NteSilentContext = unchecked((int)0x80090022);

    /// <summary>
    /// SetLastError must be true so that Marshal.GetLastWin32Error in IsTokenPresentSilent reads
    /// the error code set by this call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptAcquireCertificatePrivateKey(
        IntPtr pCert,
        uint dwFlags,
        IntPtr pvParameters,
        out IntPtr phCryptProvOrNCryptKey,
        out uint pdwKeySpec,
        out bool pfCallerFreeProvOrNCryptKey);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(IntPtr hObject);

    /// <summary>
    /// A certificate is listed only if it passes IsEligible at effectiveNow and is not self-signed
    /// by name; passing now lets callers evaluate validity at a fixed instant instead of the clock.
    /// </summary>
    public IReadOnlyList<CertInfo> ListCerts(DateTimeOffset? now = null)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var effectiveNow = now ?? DateTimeOffset.UtcNow;
        var results = new List<CertInfo>();
        foreach (var cert in store.Certificates)
        {
            if (!CertStoreService.IsEligible(cert, effectiveNow))
            {
                continue;
            }

            // Skip self-signed certificates (subject equals issuer).
            if (string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The silent flag keeps the key probe from showing any UI, so listing never prompts
            // the user.
            var present = IsTokenPresentSilent(cert);
            results.Add(CertStoreService.ToCertInfo(cert) with { Present = present });
        }

        // Ordering on the bool puts true before false, and LINQ ordering is stable, so store order
        // is kept within each group: [absent A, present B, absent C] becomes [B, A, C].
        return results.OrderByDescending(c => c.Present).ToList();
    }

    /// <summary>
    /// Returns true when the key can be acquired, or when acquisition fails only because UI would
    /// be needed (the silent-context error), since the key is still reachable. Any other failure
    /// returns false, and any exception returns true, so the certificate keeps showing as present.
    /// </summary>
    private static bool IsTokenPresentSilent(X509Certificate2 cert)
    {
        const uint flags = CryptAcquireSilentFlag | CryptAcquireAllowNCryptKeyFlag;
        try
        {
            if (CryptAcquireCertificatePrivateKey(cert.Handle, flags, IntPtr.Zero, out var hCryptOrKey, out var keySpec, out var mustFree))
            {
                // The handle is released only when the API reports the caller owns it; an NCrypt
                // key handle and a CryptoAPI provider handle each need their own release function,
                // chosen by the returned key spec.
                if (mustFree && hCryptOrKey != IntPtr.Zero)
                {
                    if (keySpec == CertNCryptKeySpec)
                    {
                        NCryptFreeObject(hCryptOrKey);
                    }
                    else
                    {
                        CryptReleaseContext(hCryptOrKey, 0);
                    }
                }

                return true;
            }

            // The last error is read straight after the failed call so that no later interop call
            // can overwrite it.
            return Marshal.GetLastWin32Error() == NteSilentContext;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Unlike ListCerts, this neither skips self-signed certificates nor probes the token. The
    /// first eligible match in store order wins, and the caller gets a new X509Certificate2
    /// instance rather than the store collection's object.
    /// </summary>
    public X509Certificate2? FindByThumbprint(string thumbprint, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return null;
        }

        var normalized = NormalizeThumbprint(thumbprint);
        var effectiveNow = now ?? DateTimeOffset.UtcNow;
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        foreach (var cert in store.Certificates)
        {
            // Both sides pass through NormalizeThumbprint, so input with spaces or lower-case hex
            // still matches.
            if (string.Equals(NormalizeThumbprint(cert.Thumbprint), normalized, StringComparison.OrdinalIgnoreCase)
                && CertStoreService.IsEligible(cert, effectiveNow))
            {
                return new X509Certificate2(cert);
            }
        }

        return null;
    }

    /// <summary>
    /// Only spaces are removed everywhere; other whitespace is trimmed only at the ends. Example: "
    /// ab cd\t" gives "ABCD".
    /// </summary>
    internal static string NormalizeThumbprint(string thumbprint)
        => thumbprint.Replace(" ", string.Empty, StringComparison.Ordinal).Trim().ToUpperInvariant();
}

/// <summary>
/// In-memory implementation of cert filtering + CertInfo mapping. Unit-testable without tokens.
/// </summary>
public static class CertStoreService
{
    private const string UidOid = "0.9.2342.19200300.100.1.1"; // RFC 4519 UID / MST/CCCD carrier in VN_CA certs

    /// <summary>
    /// Applies the same eligibility rule as ListCerts but without the self-signed skip or the
    /// presence probe, so Present stays true and input order is kept; null elements are dropped by
    /// IsEligible.
    /// </summary>
    public static IReadOnlyList<CertInfo> FilterAndMap(IEnumerable<X509Certificate2> certificates, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(certificates);
        var effectiveNow = now ?? DateTimeOffset.UtcNow;
        var results = new List<CertInfo>();
        foreach (var cert in certificates)
        {
            if (IsEligible(cert, effectiveNow))
            {
                results.Add(ToCertInfo(cert));
            }
        }

        return results;
    }

    /// <summary>Eligible = has private key, time valid, digital-signature capable (keyUsage when present).</summary>
    public static bool IsEligible(X509Certificate2 cert, DateTimeOffset now)
    {
        if (cert == null || !cert.HasPrivateKey)
        {
            return false;
        }

        // Both bounds are converted to UTC offsets so the comparison with now uses one clock. The
        // bounds are inclusive: a now equal to NotAfter is still eligible.
        var notBefore = new DateTimeOffset(cert.NotBefore.ToUniversalTime(), TimeSpan.Zero);
        var notAfter = new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        if (now < notBefore || now > notAfter)
        {
            return false;
        }

        // Only the first KeyUsage extension is checked, and a certificate with no such extension
        // passes. A key usage of KeyEncipherment alone is rejected.
        var keyUsage = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (keyUsage is not null && (keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) == 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// NotAfter is written in round-trip "O" format at zero offset, for example
    /// "2030-01-31T00:00:00.0000000+00:00". The thumbprint is upper-cased, and Present keeps its
    /// default of true.
    /// </summary>
    public static CertInfo ToCertInfo(X509Certificate2 cert)
    {
        ArgumentNullException.ThrowIfNull(cert);
        var subjectCn = ExtractCommonName(cert.SubjectName, cert, forIssuer: false);
        var issuerCn = ExtractCommonName(cert.IssuerName, cert, forIssuer: true);
        var mstOrCccd = ExtractMstOrCccd(cert.SubjectName);
        var serialHex = cert.SerialNumber ?? string.Empty;
        var notAfter = new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero).ToString("O");
        var thumbprint = (cert.Thumbprint ?? string.Empty).ToUpperInvariant();
        return new CertInfo(subjectCn, mstOrCccd, issuerCn, serialHex, notAfter, thumbprint);
    }

    /// <summary>
    /// Takes the first CN pair in formatted order. If there is none, it falls back to the simple
    /// name .NET derives for the subject or issuer, and returns empty if that is null.
    /// </summary>
    private static string ExtractCommonName(X500DistinguishedName dn, X509Certificate2 cert, bool forIssuer)
    {
        foreach (var (name, value) in ParseRdnParts(dn))
        {
            if (string.Equals(name, "CN", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return cert.GetNameInfo(X509NameType.SimpleName, forIssuer) ?? string.Empty;
    }

    private static readonly string[] MstTags = ["MST:", "CCCD:", "CMND:"];

    internal static string ExtractMstOrCccd(X500DistinguishedName dn)
    {
        foreach (var (name, value) in ParseRdnParts(dn))
        {
            // Any of four spellings the formatted name can give this attribute is accepted (Linux
            // gives "userId"). Only the first matching RDN is used.
            if (string.Equals(name, $"OID.{UidOid}", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, UidOid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "UID", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "userId", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "cccd:  0123" matches the CCCD: tag case-insensitively and gives
                // "0123"; an untagged value is returned trimmed as is.
                var raw = value.Trim();
                // VN_CA uid values are often tagged: "MST: <number>" / "CCCD: ..." / "CMND: ...".
                foreach (var tag in MstTags)
                {
                    if (raw.StartsWith(tag, StringComparison.OrdinalIgnoreCase))
                    {
                        return raw[tag.Length..].Trim();
                    }
                }
                return raw;
            }
        }

        // Empty when the name has no UID attribute under any accepted spelling.
        return string.Empty;
    }

    /// <summary>
    /// Results are produced lazily. Splitting on both \r and \n with empty entries removed handles
    /// CRLF line breaks.
    /// </summary>
    private static IEnumerable<(string Name, string Value)> ParseRdnParts(X500DistinguishedName dn)
    {
        // Format(true) emits one RDN per line as "OID.x=Value" or "CN=...". Handles quoted values.
        var text = dn.Format(multiLine: true);
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = line.IndexOf('=');
            // A line with no '=' or with '=' first has no attribute name and is skipped.
            if (eq <= 0)
            {
                continue;
            }

            // The split happens at the first '=', so a value that itself contains '=' is kept
            // whole.
            var name = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"'))
            {
                // Example: the quoted value "A ""B""" becomes A "B".
                value = value[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
            }

            yield return (name, value);
        }
    }
}

/// <summary>
/// Native Messaging wire format: 4-byte little-endian UInt32 length prefix followed by UTF-8 JSON.
/// </summary>
public static class NativeFraming
{
    /// <summary>Chrome Native Messaging hard cap is 1 MB; callers should reject frames beyond this size.</summary>
    public const int MaxMessageBytes = 1024 * 1024;

    /// <summary>
    /// Returns null only when the very first read returns zero bytes (EOF between messages); EOF
    /// partway through the header throws instead. The loop is needed because Read may return fewer
    /// than 4 bytes.
    /// </summary>
    public static string? ReadMessage(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var lengthBytes = new byte[4];
        var read = input.Read(lengthBytes.AsSpan());
        if (read == 0)
        {
            return null; // clean EOF — host should exit
        }

        var totalRead = read;
        while (totalRead < 4)
        {
            var n = input.Read(lengthBytes.AsSpan(totalRead));
            if (n == 0)
            {
                throw new EndOfStreamException("Unexpected EOF while reading native message length header.");
            }

            totalRead += n;
        }

        // Header bytes 05 00 00 00 give 5. The length is read as signed, so a header with the top
        // bit set becomes negative and is rejected by the <= 0 check.
        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        if (length <= 0 || length > MaxMessageBytes)
        {
            throw new InvalidDataException($"Native message length {length} is outside allowed range (1..{MaxMessageBytes}).");
        }

        var payload = new byte[length];
        // ReadExactly throws EndOfStreamException if the stream ends before the full payload
        // arrives.
        input.ReadExactly(payload);
        return System.Text.Encoding.UTF8.GetString(payload);
    }

    /// <summary>
    /// Same framing and error rules as ReadMessage, with every read observing ct.
    /// </summary>
    public static async Task<string?> ReadMessageAsync(Stream input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var lengthBytes = new byte[4];
        var read = await input.ReadAsync(lengthBytes.AsMemory(0, 4), ct).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }

        var totalRead = read;
        while (totalRead < 4)
        {
            var n = await input.ReadAsync(lengthBytes.AsMemory(totalRead, 4 - totalRead), ct).ConfigureAwait(false);
            if (n == 0)
            {
                throw new EndOfStreamException("Unexpected EOF while reading native message length header.");
            }

            totalRead += n;
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        if (length <= 0 || length > MaxMessageBytes)
        {
            throw new InvalidDataException($"Native message length {length} is outside allowed range (1..{MaxMessageBytes}).");
        }

        var payload = new byte[length];
        await input.ReadExactlyAsync(payload.AsMemory(0, length), ct).ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString(payload);
    }

    /// <summary>
    /// An empty string is rejected because the readers treat a zero length as invalid. The 1 MB cap
    /// applies to UTF-8 bytes, so non-ASCII text reaches it with fewer characters. The flush pushes
    /// the whole frame to the peer at once.
    /// </summary>
    public static void WriteMessage(Stream output, string json)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(json);
        var payload = System.Text.Encoding.UTF8.GetBytes(json);
        if (payload.Length == 0 || payload.Length > MaxMessageBytes)
        {
            throw new InvalidDataException($"Outbound native message length {payload.Length} is outside allowed range (1..{MaxMessageBytes}).");
        }

        Span<byte> lengthBytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, payload.Length);
        output.Write(lengthBytes);
        output.Write(payload, 0, payload.Length);
        output.Flush();
    }

    public static async Task WriteMessageAsync(Stream output, string json, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(json);
        var payload = System.Text.Encoding.UTF8.GetBytes(json);
        if (payload.Length == 0 || payload.Length > MaxMessageBytes)
        {
            throw new InvalidDataException($"Outbound native message length {payload.Length} is outside allowed range (1..{MaxMessageBytes}).");
        }

        // A heap array is used here instead of stackalloc because a span cannot live across an
        // await.
        var lengthBytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, payload.Length);
        await output.WriteAsync(lengthBytes.AsMemory(0, 4), ct).ConfigureAwait(false);
        await output.WriteAsync(payload.AsMemory(0, payload.Length), ct).ConfigureAwait(false);
        await output.FlushAsync(ct).ConfigureAwait(false);
    }
}
