using JalvoVel.Core;
using UglyToad.PdfPig;

namespace JalvoVel.Tests;

public class PdfIncrementalSignerTests
{
    private static byte[] Sign(byte[] pdf, SigSlot slot, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        => PdfIncrementalSigner.Sign(pdf, slot, cert, new SignatureAppearance("Nguyen Van A", "0101234567", DateTimeOffset.Now), DateTimeOffset.Now);

    [Fact]
    public void SignAppendsVerifiableSignatureWithWidgetOnTheAskedPage()
    {
        var pdf = TestData.Pdf(pages: 2);
        using var cert = TestData.Cert("CN=Signer");

        var signed = Sign(pdf, new SigSlot(1, 50, 50, 200, 80), cert);

        Assert.Equal(pdf, signed[..pdf.Length]);
        Assert.Equal(cert.Thumbprint, TestData.VerifyLastSignature(signed).SignerInfos[0].Certificate!.Thumbprint);
        using var doc = PdfDocument.Open(signed);
        Assert.Empty(doc.GetPage(1).ExperimentalAccess.GetAnnotations());
        var widget = Assert.Single(doc.GetPage(2).ExperimentalAccess.GetAnnotations());
        Assert.Equal(UglyToad.PdfPig.Annotations.AnnotationType.Widget, widget.Type);
        Assert.Equal(50, widget.Rectangle.Left);
        Assert.Equal(250, widget.Rectangle.Right);
    }

    [Fact]
    public void SigningAgainKeepsBothSignatureFields()
    {
        using var cert = TestData.Cert("CN=Signer");
        var once = Sign(TestData.Pdf(pages: 1), new SigSlot(0, 50, 50, 200, 80), cert);

        var twice = Sign(once, new SigSlot(0, 300, 50, 200, 80), cert);

        TestData.VerifyLastSignature(twice);
        using var doc = PdfDocument.Open(twice);
        Assert.True(doc.TryGetForm(out var form));
        Assert.Equal(2, form.Fields.Count);
        Assert.Equal(2, doc.GetPage(1).ExperimentalAccess.GetAnnotations().Count());
    }

    [Fact]
    public void BadSlotThrows()
    {
        var pdf = TestData.Pdf(pages: 1);
        using var cert = TestData.Cert("CN=Signer");

        Assert.Throws<ArgumentOutOfRangeException>(() => Sign(pdf, new SigSlot(1, 50, 50, 200, 80), cert));
        Assert.Throws<ArgumentOutOfRangeException>(() => Sign(pdf, new SigSlot(0, 50, 50, 0, 80), cert));
    }
}
