/*
 * Exercises PdfIncrementalSigner on generated and hand-built PDFs. Each test signs through a
 * helper with a fixed appearance, then checks that the original bytes survive as a prefix, that
 * the signature verifies and where the widget lands. Further tests cover re-signing, rejected
 * slots, and hex strings in dictionaries the update rewrites.
 */
using System.Text;
using System.Text.RegularExpressions;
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

        // SigSlot's page index is zero-based, so 1 means the second page, which PdfPig's one-based
        // GetPage calls page 2. The widget spans x 50 to 50 + 200 = 250.
        var signed = Sign(pdf, new SigSlot(1, 50, 50, 200, 80), cert);

        // Equal leading bytes show the signature was appended as an incremental update rather than
        // written as a new file.
        Assert.Equal(pdf, signed[..pdf.Length]);
        Assert.Equal(cert.Thumbprint, TestData.VerifyLastSignature(signed).SignerInfos[0].Certificate!.Thumbprint);
        using var doc = PdfDocument.Open(signed);
        Assert.Empty(doc.GetPage(1).GetAnnotations());
        var widget = Assert.Single(doc.GetPage(2).GetAnnotations());
        Assert.Equal(UglyToad.PdfPig.Annotations.AnnotationType.Widget, widget.Type);
        Assert.Equal(50, widget.Rectangle.Left);
        Assert.Equal(250, widget.Rectangle.Right);
    }

    [Fact]
    public void SigningAgainKeepsBothSignatureFields()
    {
        using var cert = TestData.Cert("CN=Signer");
        var once = Sign(TestData.Pdf(pages: 1), new SigSlot(0, 50, 50, 200, 80), cert);

        // The second slot starts at x 300, clear of the first at 50–250. The test expects both
        // fields and widgets to survive, and the newest signature to verify.
        var twice = Sign(once, new SigSlot(0, 300, 50, 200, 80), cert);

        TestData.VerifyLastSignature(twice);
        using var doc = PdfDocument.Open(twice);
        Assert.True(doc.TryGetForm(out var form));
        Assert.Equal(2, form.Fields.Count);
        Assert.Equal(2, doc.GetPage(1).GetAnnotations().Count());
    }

    [Fact]
    public void BadSlotThrows()
    {
        var pdf = TestData.Pdf(pages: 1);
        using var cert = TestData.Cert("CN=Signer");

        // Page index 1 is out of range for a one-page PDF, and a zero width is rejected as well.
        Assert.Throws<ArgumentOutOfRangeException>(() => Sign(pdf, new SigSlot(1, 50, 50, 200, 80), cert));
        Assert.Throws<ArgumentOutOfRangeException>(() => Sign(pdf, new SigSlot(0, 50, 50, 0, 80), cert));
    }

    [Fact]
    public void HexStringsInRewrittenDictionariesStayHex()
    {
        // A minimal hand-written PDF whose catalog holds /Lang as a hex string, so the test
        // controls exactly how that string is encoded.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R /Lang <656E2D5553> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
        ];
        var text = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(text.Length);
            text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = text.Length;
        // Each xref entry is a 10-digit offset, a 5-digit generation and n or f. Entry 0 is the
        // usual free head with generation 65535.
        text.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => text.Append($"{offset:D10} 00000 n \n"));
        text.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var pdf = Encoding.ASCII.GetBytes(text.ToString());
        using var cert = TestData.Cert("CN=Signer");

        // Only the appended update is inspected, decoded as ASCII.
        var update = Encoding.ASCII.GetString(Sign(pdf, new SigSlot(0, 50, 50, 200, 80), cert)[pdf.Length..]);

        // The catalog, object 1, must reappear in the update with /Lang still in hex form.
        Assert.Matches(new Regex(@"\n1 0 obj\n<<[^\n]* /Lang <656E2D5553> ", RegexOptions.IgnoreCase), update);
    }
}
