/*
 * Builds throwaway RSA-2048 certificates, either self-signed or issued by a given certificate, and
 * pairs a test CA with a leaf. It also makes blank A4 PDFs with PdfPig. VerifyLastSignature finds
 * the newest /ByteRange and /Contents pair, checks that the gap is exactly the hex string, and
 * verifies the CMS over the bytes around it.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

// libgdiplus, which draws the signature appearance on Linux, crashes when two signings draw at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoVel.Tests;

/// <summary>Certificates and PDFs made by the tests themselves.</summary>
internal static class TestData
{
    /// <summary>
    /// Passing usage as null leaves out the KeyUsage extension entirely, while the default gives
    /// DigitalSignature.
    /// </summary>
    public static X509Certificate2 Cert(string subject, X509KeyUsageFlags? usage = X509KeyUsageFlags.DigitalSignature, X509Certificate2? issuer = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (usage is { } flags)
        {
            request.CertificateExtensions.Add(new X509KeyUsageExtension(flags, critical: false));
            if (flags.HasFlag(X509KeyUsageFlags.KeyCertSign))
            {
                // KeyCertSign certificates also get CA basic constraints, marked critical.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            }
        }

        // The validity starts a day back, so a new certificate is already valid. Self-signed
        // certificates last 30 days.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        if (issuer is null)
        {
            return request.CreateSelfSigned(notBefore, notBefore.AddDays(30));
        }

        // The issued certificate copies the issuer's validity window and gets a random 8-byte
        // serial. Create returns it without a private key, hence CopyWithPrivateKey.
        using var issued = request.Create(issuer, issuer.NotBefore, issuer.NotAfter, RandomNumberGenerator.GetBytes(8));
        return issued.CopyWithPrivateKey(key);
    }

    public static (X509Certificate2 Ca, X509Certificate2 Leaf) CaAndLeaf(string leafSubject)
    {
        var ca = Cert("CN=JalvoVel Test CA", X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign);
        return (ca, Cert(leafSubject, issuer: ca));
    }

    public static byte[] Pdf(int pages)
    {
        var builder = new PdfDocumentBuilder();
        for (var i = 0; i < pages; i++)
        {
            builder.AddPage(PageSize.A4);
        }

        return builder.Build();
    }

    /// <summary>Checks the signature in /Contents over exactly the bytes that /ByteRange names.</summary>
    public static SignedCms VerifyLastSignature(byte[] signed)
    {
        var text = Encoding.Latin1.GetString(signed);
        // Taking the last match picks the newest signature when a PDF has been signed more than
        // once.
        var match = Regex.Matches(text, @"/ByteRange \[0 (\d+) (\d+) (\d+)\] */Contents <([0-9A-F]+)>")[^1];
        var (gapStart, gapEnd, tailLength) = (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
        Assert.Equal(signed.Length, gapEnd + tailLength);
        // The gap must be exactly the hex digits plus its angle brackets. If the hex starts at
        // index 1001, then gapStart is 1000.
        Assert.Equal(match.Groups[4].Index - 1, gapStart);
        Assert.Equal(match.Groups[4].Index + match.Groups[4].Length + 1, gapEnd);

        var der = Convert.FromHexString(match.Groups[4].Value);
        // /Contents can hold more bytes than the CMS encoding, so only the first ASN.1 value's
        // length is decoded.
        AsnDecoder.ReadEncodedValue(der, AsnEncodingRules.BER, out _, out _, out var derLength);
        // The signed content is the bytes before the gap joined with the bytes after it, checked
        // as detached content.
        var cms = new SignedCms(new ContentInfo([.. signed[..gapStart], .. signed[gapEnd..]]), detached: true);
        cms.Decode(der.AsSpan(0, derLength));
        // Only the signature is checked, not chain trust, so self-signed test certificates pass.
        cms.CheckSignature(verifySignatureOnly: true);
        return cms;
    }
}
