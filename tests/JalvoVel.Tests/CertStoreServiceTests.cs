/*
 * Checks which certificates pass the eligibility filter and how a certificate maps to CertInfo,
 * using certificates that TestData builds.
 */
using System.Security.Cryptography.X509Certificates;
using JalvoVel.Host;

namespace JalvoVel.Tests;

public class CertStoreServiceTests
{
    [Fact]
    public void EligibilityNeedsPrivateKeyValidityAndDigitalSignature()
    {
        using var signing = TestData.Cert("CN=Signing");
        using var noKeyUsage = TestData.Cert("CN=No KeyUsage", usage: null);
        using var certSignOnly = TestData.Cert("CN=CertSign Only", X509KeyUsageFlags.KeyCertSign);
        // Reloading from RawData gives the same certificate without its private key, so only the
        // missing key can make it fail.
        using var publicOnly = X509CertificateLoader.LoadCertificate(signing.RawData);
        var now = DateTimeOffset.UtcNow;

        Assert.True(CertStoreService.IsEligible(signing, now));
        // A certificate with no KeyUsage extension is accepted, while one limited to KeyCertSign
        // is refused.
        Assert.True(CertStoreService.IsEligible(noKeyUsage, now));
        Assert.False(CertStoreService.IsEligible(certSignOnly, now));
        Assert.False(CertStoreService.IsEligible(publicOnly, now));
        // One minute past NotAfter, or one minute before NotBefore, is enough to be refused.
        Assert.False(CertStoreService.IsEligible(signing, signing.NotAfter.AddMinutes(1)));
        Assert.False(CertStoreService.IsEligible(signing, signing.NotBefore.AddMinutes(-1)));
    }

    [Fact]
    public void ToCertInfoMapsNamesMstThumbprintAndNotAfter()
    {
        // The subject carries an "MST: " prefixed value, and the expected MstOrCccd is the part
        // after that prefix.
        var (ca, leaf) = TestData.CaAndLeaf("CN=Nguyen Van A, OID.0.9.2342.19200300.100.1.1=MST: 0101234567");

        var info = CertStoreService.ToCertInfo(leaf);

        Assert.Equal("Nguyen Van A", info.SubjectCN);
        Assert.Equal("JalvoVel Test CA", info.IssuerCN);
        Assert.Equal("0101234567", info.MstOrCccd);
        Assert.Equal(leaf.Thumbprint.ToUpperInvariant(), info.Thumbprint);
        Assert.Equal(leaf.SerialNumber, info.SerialHex);
        // NotAfter is expected in UTC round-trip "O" form, so it ends in +00:00 whatever the
        // machine's time zone.
        Assert.Equal(new DateTimeOffset(leaf.NotAfter.ToUniversalTime(), TimeSpan.Zero).ToString("O"), info.NotAfter);
        Assert.EndsWith("+00:00", info.NotAfter);
    }
}
