/*
 * Appends an incremental update to an existing PDF that adds a visible signature field, then
 * embeds a detached CMS signature over the resulting file. Sign first reads the original with
 * PdfPig to find the catalog, the target page, existing annotations and form fields, and free
 * object numbers. It then appends new signature, image, appearance, widget and form objects,
 * rewritten page and catalog objects, a cross-reference section and a trailer chained to the
 * previous startxref. The signature dictionary is written with fixed-width placeholders, so
 * offsets recorded during writing stay valid while the real /ByteRange and the signature hex are
 * patched in afterwards. Signing uses SignedCms and falls back to native CryptSignMessage for two
 * specific error codes.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.CrossReference;
using UglyToad.PdfPig.Tokens;

namespace JalvoVel.Core;

public static class PdfIncrementalSigner
{
    /// <summary>
    /// Room reserved for the DER-encoded CMS blob; Sign throws if the encoded signature is larger,
    /// and the hex placeholder is twice this length (16384 characters) because each byte becomes
    /// two hex digits.
    /// </summary>
    private const int SignaturePlaceholderBytes = 8 * 1024;
    private const int SignaturePlaceholderHexChars = SignaturePlaceholderBytes * 2;
    /// <summary>
    /// Four ten-digit fields give a fixed 45-character slot; the real byte range is padded with
    /// trailing spaces to exactly this width, so no later byte moves and every recorded offset
    /// stays correct.
    /// </summary>
    private static readonly string ByteRangePlaceholder = "[0000000000 0000000000 0000000000 0000000000]";

    /// <summary>
    /// Returns a new array: the original bytes unchanged, followed by the appended update.
    /// slot.Page is zero-based, and signingTime feeds both /M and the CMS signing-time attribute on
    /// the SignedCms path.
    /// </summary>
    public static byte[] Sign(byte[] pdf, SigSlot slot, X509Certificate2 cert, SignatureAppearance app, DateTimeOffset signingTime)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(cert);
        ArgumentNullException.ThrowIfNull(app);

        if (pdf.Length == 0)
        {
            throw new ArgumentException("Input PDF is empty.", nameof(pdf));
        }
        if (slot.W <= 0 || slot.H <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), "Signature slot dimensions must be positive.");
        }

        // Read from the raw bytes before parsing; it becomes /Prev in the new trailer so readers
        // chain back to the previous cross-reference data.
        var startXref = FindLastStartXref(pdf);

        long rootObjNum;
        DictionaryToken catalogDict;
        long pageObjNum;
        DictionaryToken pageDict;
        List<IndirectReferenceToken> existingPageAnnots;
        DictionaryToken? acroFormDict = null;
        List<IndirectReferenceToken> existingAcroFormFields = new();
        long nextObjNum;

        // The parsed document is used only inside this block; everything needed for writing is
        // copied into locals first, and writing begins after disposal.
        using (var doc = PdfDocument.Open(pdf))
        {
            if (slot.Page < 0 || slot.Page >= doc.NumberOfPages)
            {
                throw new ArgumentOutOfRangeException(nameof(slot), $"Page index {slot.Page} out of range (0..{doc.NumberOfPages - 1}).");
            }

            var trailer = doc.Structure.Trailer;
            rootObjNum = trailer.Root.ObjectNumber;

            catalogDict = doc.Structure.Catalog.CatalogDictionary;

            var pageRef = FindPageObjectReference(doc, catalogDict, slot.Page);
            pageObjNum = pageRef.ObjectNumber;

            pageDict = ResolveDictionary(doc, new IndirectReferenceToken(pageRef))
                ?? throw new InvalidOperationException($"Unable to resolve Page {slot.Page} dictionary.");

            existingPageAnnots = ResolveIndirectRefArray(doc, pageDict, NameToken.Annots);

            // If the catalog has no /AcroForm, or it does not resolve to a dictionary,
            // acroFormDict stays null and a form dictionary is built from scratch later.
            if (catalogDict.TryGet(NameToken.AcroForm, out var acroFormToken))
            {
                acroFormDict = ResolveDictionary(doc, acroFormToken);
                if (acroFormDict != null)
                {
                    existingAcroFormFields = ResolveIndirectRefArray(doc, acroFormDict, NameToken.Fields);
                }
            }

            // New numbers must clear both the highest number in the cross-reference table and the
            // trailer /Size. For example, a highest key of 41 with /Size 40 gives 42; if the root
            // were object 50, the result would be 51.
            var maxKeyInXref = doc.Structure.CrossReferenceTable.ObjectOffsets.Keys
                .Select(k => k.ObjectNumber).DefaultIfEmpty(0).Max();
            nextObjNum = Math.Max(maxKeyInXref + 1, trailer.Size);
            nextObjNum = Math.Max(nextObjNum, Math.Max(rootObjNum, pageObjNum) + 1);
        }

        // Five consecutive numbers are handed out in a fixed order, and newSize is one past the
        // last. For example, 42..46 gives /Size 47.
        var newSigObjNum = nextObjNum++;
        var newImageObjNum = nextObjNum++;
        var newAppearanceObjNum = nextObjNum++;
        var newWidgetObjNum = nextObjNum++;
        var newAcroFormObjNum = nextObjNum++;

        var newSize = nextObjNum;

        // Rendered before any writing so the compressed length is known when the image's /Length
        // is written.
        var (imageW, imageH, imagePixels) = RenderAppearanceRgbFlate(slot, app);

        using var output = new MemoryStream(pdf.Length + 32 * 1024);

        output.Write(pdf, 0, pdf.Length);

        var offsets = new SortedDictionary<long, long>();

        // Separates the first appended object from the original's last bytes, which may not end in
        // a line break.
        WriteAscii(output, "\n");

        // Each recorded offset is the position of the "N 0 obj" header, which is what the
        // cross-reference entry must point at.
        offsets[newSigObjNum] = output.Position;
        var m = FormatPdfDate(signingTime);
        var sigDictHeader =
            $"{newSigObjNum} 0 obj\n" +
            $"<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached " +
            $"/M ({EscapePdfLiteralString(m)}) " +
            $"/Name ({EscapePdfLiteralString(app.SubjectCn)}) " +
            $"/ByteRange ";
        WriteAscii(output, sigDictHeader);
        // Remembered so the placeholder can be overwritten in place once the final file length is
        // known.
        var byteRangeStartOffset = output.Position;
        WriteAscii(output, ByteRangePlaceholder);
        WriteAscii(output, " /Contents ");
        // The start offset points at '<' and the end offset lies just past '>', so the gap left
        // out of the signed range covers the whole hex string, delimiters included.
        // contentsHexValueOffset is the first hex digit, where the signature is later written.
        var contentsHexStartOffset = output.Position;
        WriteAscii(output, "<");
        var contentsHexValueOffset = output.Position;
        WriteAscii(output, new string('0', SignaturePlaceholderHexChars));
        WriteAscii(output, ">");
        var contentsHexEndOffset = output.Position;
        WriteAscii(output, " >>\nendobj\n");

        offsets[newImageObjNum] = output.Position;
        WriteAscii(output,
            $"{newImageObjNum} 0 obj\n" +
            $"<< /Type /XObject /Subtype /Image /Width {imageW} /Height {imageH} " +
            $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {imagePixels.Length} >>\n" +
            $"stream\n");
        // The compressed pixels go in as-is; /Length above counts these compressed bytes.
        output.Write(imagePixels, 0, imagePixels.Length);
        WriteAscii(output, "\nendstream\nendobj\n");

        var slotWStr = Fmt(slot.W);
        var slotHStr = Fmt(slot.H);
        // Maps the image's unit square onto the slot size, so the image stretches to fill the BBox
        // regardless of its pixel size. For example, a 150x50 slot gives "q 150 0 0 50 0 0 cm /Im0
        // Do Q".
        var apContent = $"q {slotWStr} 0 0 {slotHStr} 0 0 cm /Im0 Do Q";
        var apBytes = Encoding.ASCII.GetBytes(apContent);

        offsets[newAppearanceObjNum] = output.Position;
        WriteAscii(output,
            $"{newAppearanceObjNum} 0 obj\n" +
            $"<< /Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 {slotWStr} {slotHStr}] " +
            $"/Resources << /XObject << /Im0 {newImageObjNum} 0 R >> >> /Length {apBytes.Length} >>\n" +
            $"stream\n");
        output.Write(apBytes, 0, apBytes.Length);
        WriteAscii(output, "\nendstream\nendobj\n");

        // The lower-left corner comes from X and Y, and the upper-right from adding W and H. For
        // example, X=100, Y=50, W=150, H=50 gives [100 50 250 100].
        var rectX = Fmt(slot.X);
        var rectY = Fmt(slot.Y);
        var rectX1 = Fmt(slot.X + slot.W);
        var rectY1 = Fmt(slot.Y + slot.H);

        offsets[newWidgetObjNum] = output.Position;
        // The widget is both field and annotation: /FT /Sig and /V link it to the signature
        // dictionary, /P to its page, and /AP /N to the appearance form. The /T value includes the
        // widget's own object number.
        WriteAscii(output,
            $"{newWidgetObjNum} 0 obj\n" +
            $"<< /Type /Annot /Subtype /Widget /FT /Sig /T (GaldetraSig_{newWidgetObjNum}) /F 132 " +
            $"/Rect [{rectX} {rectY} {rectX1} {rectY1}] /P {pageObjNum} 0 R /V {newSigObjNum} 0 R " +
            $"/AP << /N {newAppearanceObjNum} 0 R >> >>\n" +
            $"endobj\n");

        // The page is written again under its existing object number, and the new cross-reference
        // entry for that number points here. Readers therefore see this version, with the widget
        // appended to /Annots and all other keys copied.
        offsets[pageObjNum] = output.Position;
        var newAnnots = new List<IndirectReferenceToken>(existingPageAnnots.Count + 1);
        newAnnots.AddRange(existingPageAnnots);
        newAnnots.Add(new IndirectReferenceToken(new IndirectReference(newWidgetObjNum, 0)));
        WriteAscii(output, $"{pageObjNum} 0 obj\n");
        WriteModifiedDictionary(output, pageDict, new Dictionary<string, string>
        {
            ["Annots"] = FormatRefArray(newAnnots),
        });
        WriteAscii(output, "\nendobj\n");

        // A new form object is written even when the catalog already has one, and the catalog is
        // redirected to it. An existing dictionary's other keys carry over, with /Fields extended
        // by the widget and /SigFlags set.
        offsets[newAcroFormObjNum] = output.Position;
        var newFields = new List<IndirectReferenceToken>(existingAcroFormFields.Count + 1);
        newFields.AddRange(existingAcroFormFields);
        newFields.Add(new IndirectReferenceToken(new IndirectReference(newWidgetObjNum, 0)));
        WriteAscii(output, $"{newAcroFormObjNum} 0 obj\n");
        if (acroFormDict != null)
        {
            WriteModifiedDictionary(output, acroFormDict, new Dictionary<string, string>
            {
                ["Fields"] = FormatRefArray(newFields),
                ["SigFlags"] = "3",
            });
        }
        else
        {
            WriteAscii(output, "<< /Fields " + FormatRefArray(newFields) + " /SigFlags 3 >>");
        }
        WriteAscii(output, "\nendobj\n");

        // The catalog is rewritten under its own number with /AcroForm pointing at the new form
        // object; its other entries are copied unchanged.
        offsets[rootObjNum] = output.Position;
        WriteAscii(output, $"{rootObjNum} 0 obj\n");
        WriteModifiedDictionary(output, catalogDict, new Dictionary<string, string>
        {
            ["AcroForm"] = $"{newAcroFormObjNum} 0 R",
        });
        WriteAscii(output, "\nendobj\n");

        // Points at the "xref" keyword and is written after startxref below.
        var xrefOffset = output.Position;
        WriteXrefTable(output, offsets);

        WriteAscii(output,
            $"trailer\n" +
            $"<< /Size {newSize} /Root {rootObjNum} 0 R /Prev {startXref} >>\n" +
            $"startxref\n{xrefOffset}\n%%EOF\n");

        // From here on the bytes are patched in place. No length changes, so every offset recorded
        // above still holds.
        var currentBytes = output.ToArray();
        // This is the length of the second signed range. For example, if '>' ends at 50000 in a
        // 70000-byte file, this is 20000, giving [0 S 50000 20000].
        var newByteRangeEnd = currentBytes.Length - (int)contentsHexEndOffset;
        var byteRangeValue = $"[0 {contentsHexStartOffset} {contentsHexEndOffset} {newByteRangeEnd}]";
        // Each number fits the ten-digit fields unless it exceeds ten digits, which is the only
        // case where this throws.
        if (byteRangeValue.Length > ByteRangePlaceholder.Length)
        {
            throw new InvalidOperationException("Computed /ByteRange exceeds placeholder length.");
        }
        var paddedByteRange = byteRangeValue.PadRight(ByteRangePlaceholder.Length, ' ');
        var paddedBytes = Encoding.ASCII.GetBytes(paddedByteRange);
        // Space padding keeps the array token the same width as the placeholder.
        Buffer.BlockCopy(paddedBytes, 0, currentBytes, (int)byteRangeStartOffset, paddedBytes.Length);

        // Exactly the bytes the byte range covers: everything before '<' followed by everything
        // after '>'. It is taken after the byte range patch because that text lies inside the
        // signed region.
        var signedData = new byte[(int)contentsHexStartOffset + newByteRangeEnd];
        Buffer.BlockCopy(currentBytes, 0, signedData, 0, (int)contentsHexStartOffset);
        Buffer.BlockCopy(currentBytes, (int)contentsHexEndOffset, signedData, (int)contentsHexStartOffset, newByteRangeEnd);

        var cmsBlob = ComputeCmsDetached(signedData, cert, signingTime);
        if (cmsBlob.Length > SignaturePlaceholderBytes)
        {
            throw new InvalidOperationException(
                $"CMS signature ({cmsBlob.Length} bytes) exceeds placeholder capacity ({SignaturePlaceholderBytes} bytes).");
        }

        // The hex is uppercase and written from the first hex digit onward. A shorter blob leaves
        // the rest of the placeholder as '0': for example, a 3000-byte blob fills 6000 digits and
        // leaves 10384 zeros.
        var hexString = Convert.ToHexString(cmsBlob);
        var hexBytes = Encoding.ASCII.GetBytes(hexString);
        Buffer.BlockCopy(hexBytes, 0, currentBytes, (int)contentsHexValueOffset, hexBytes.Length);

        return currentBytes;
    }

    /// <summary>
    /// Tries SignedCms first. Only for the two listed HResult codes does it fall back to
    /// CryptSignMessage, first with the same digest OID, then with the second OID if that also
    /// throws a CryptographicException; any other error propagates. The native paths add no
    /// signing-time attribute.
    /// </summary>
    private static byte[] ComputeCmsDetached(byte[] signedDataInput, X509Certificate2 cert, DateTimeOffset signingTime)
    {
        try
        {
            return SignUsingSignedCms("2.16.840.1.101.3.4.2.1", null);
        }
        catch (CryptographicException ex) when (ex.HResult == unchecked((int)0x8009000A) || ex.HResult == unchecked((int)0x80090008))
        {
            try
            {
                return SignWithCryptSignMessage(signedDataInput, cert, "2.16.840.1.101.3.4.2.1");
            }
            catch (CryptographicException)
            {
                return SignWithCryptSignMessage(signedDataInput, cert, "1.3.14.3.2.26");
            }
        }

        // A local function that captures signedDataInput, cert and signingTime. Being detached,
        // the content is not embedded in the output. WholeChain embeds the certificate chain, and
        // the signing time is added as a signed attribute.
        byte[] SignUsingSignedCms(string digestOid, AsymmetricAlgorithm? explicitKey)
        {
            var content = new ContentInfo(signedDataInput);
            var signedCms = new SignedCms(content, detached: true);
            var cmsSigner = explicitKey != null
                ? new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert, explicitKey)
                : new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);

            cmsSigner.DigestAlgorithm = new Oid(digestOid);
            cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
            cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime(signingTime.UtcDateTime));

            signedCms.ComputeSignature(cmsSigner, silent: false);
            return signedCms.Encode();
        }
    }

    /// <summary>
    /// Sequential layout keeps the field order of the native structure; nint fields take pointer
    /// size on either bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct CRYPT_ALGORITHM_IDENTIFIER
    {
        public nint pszObjId;
        public uint cbData;
        public nint pbData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct CRYPT_SIGN_MESSAGE_PARA
    {
        public uint cbSize;
        public uint dwMsgEncodingType;
        public nint pSigningCert;
        public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        public nint pvHashAuxInfo;
        public uint cMsgCert;
        public nint rgpMsgCert;
        public uint cMsgCrl;
        public nint rgpMsgCrl;
        public uint cAuthAttr;
        public nint rgAuthAttr;
        public uint cUnauthAttr;
        public nint rgUnauthAttr;
        public uint dwFlags;
        public uint dwInnerContentType;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the native error after a false return.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool CryptSignMessage(
        ref CRYPT_SIGN_MESSAGE_PARA pSignPara,
        [MarshalAs(UnmanagedType.Bool)] bool fDetachedSignature,
        uint cToBeSigned,
        [In] nint[] rgpbToBeSigned,
        [In] uint[] rgcbToBeSigned,
        byte[]? pbSignedBlob,
        ref uint pcbSignedBlob);

    /// <summary>
    /// Calls the native function twice: first with no buffer to learn the size, then to fill the
    /// buffer. The ANSI OID copy, the one-slot certificate pointer array and the pinned data are
    /// all released in finally, even when a call throws.
    /// </summary>
    private static byte[] SignWithCryptSignMessage(byte[] data, X509Certificate2 cert, string hashOid)
    {
        var hashPtr = Marshal.StringToHGlobalAnsi(hashOid);
        // A one-element array holding the certificate context pointer, passed with cMsgCert 1 so
        // the certificate is included in the message.
        var certPtrPtr = Marshal.AllocHGlobal(IntPtr.Size);
        // Pinned so the address handed to native code stays valid across both calls.
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);

        try
        {
            Marshal.WriteIntPtr(certPtrPtr, cert.Handle);

            var para = new CRYPT_SIGN_MESSAGE_PARA();
            para.cbSize = (uint)Marshal.SizeOf<CRYPT_SIGN_MESSAGE_PARA>();
            para.dwMsgEncodingType = 0x00010001;
            para.pSigningCert = cert.Handle;
            // Only the OID pointer is set; the algorithm parameters are left empty.
            para.HashAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER { pszObjId = hashPtr };
            para.cMsgCert = 1;
            para.rgpMsgCert = certPtrPtr;
            para.dwFlags = 0;

            var dataPtrs = new nint[] { dataHandle.AddrOfPinnedObject() };
            var dataLenPtrs = new uint[] { (uint)data.Length };

            uint sigLen = 0;
            // sigLen starts at 0 with a null buffer, which makes this call a size query.
            if (!CryptSignMessage(ref para, true, 1, dataPtrs, dataLenPtrs, null, ref sigLen))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            var sigBytes = new byte[sigLen];
            if (!CryptSignMessage(ref para, true, 1, dataPtrs, dataLenPtrs, sigBytes, ref sigLen))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            // The second call can report fewer bytes than the size query did, so the array is
            // trimmed to the length actually written.
            if (sigLen < sigBytes.Length) Array.Resize(ref sigBytes, (int)sigLen);

            return sigBytes;
        }
        finally
        {
            dataHandle.Free();
            Marshal.FreeHGlobal(certPtrPtr);
            Marshal.FreeHGlobal(hashPtr);
        }
    }

    /// <summary>
    /// Scans backward from the end, so the last "startxref" in the file wins. An occurrence not
    /// followed by digits after whitespace is skipped, and the scan continues further back; if none
    /// parses, it throws.
    /// </summary>
    private static long FindLastStartXref(byte[] pdf)
    {
        var marker = Encoding.ASCII.GetBytes("startxref");
        // Starts at the last position where the whole marker still fits, so pdf[i + j] never goes
        // out of bounds.
        for (var i = pdf.Length - marker.Length; i >= 0; i--)
        {
            var match = true;
            for (var j = 0; j < marker.Length; j++)
            {
                if (pdf[i + j] != marker[j]) { match = false; break; }
            }
            if (!match) continue;

            // Skips the spaces, tabs and line breaks between the keyword and its number.
            var p = i + marker.Length;

            while (p < pdf.Length && (pdf[p] == ' ' || pdf[p] == '\r' || pdf[p] == '\n' || pdf[p] == '\t')) p++;
            var digitStart = p;
            while (p < pdf.Length && pdf[p] >= '0' && pdf[p] <= '9') p++;
            if (p > digitStart && long.TryParse(
                Encoding.ASCII.GetString(pdf, digitStart, p - digitStart),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var offset))
            {
                return offset;
            }
        }

        throw new InvalidOperationException("Could not locate startxref in input PDF.");
    }

    /// <summary>
    /// Requires /Pages to be an indirect reference, then walks the page tree with a counter of
    /// pages still to skip.
    /// </summary>
    private static IndirectReference FindPageObjectReference(PdfDocument doc, DictionaryToken catalogDict, int zeroBasedPage)
    {
        if (!catalogDict.TryGet(NameToken.Pages, out var pagesToken)
            || pagesToken is not IndirectReferenceToken pagesRef)
        {
            throw new InvalidOperationException("Catalog missing indirect /Pages reference.");
        }

        var remaining = zeroBasedPage;
        var found = FindPageInTree(doc, pagesRef.Data, ref remaining);
        if (found is null)
        {
            throw new InvalidOperationException($"Could not locate object reference for page {zeroBasedPage}.");
        }
        return found.Value;
    }

    /// <summary>
    /// Depth-first in /Kids order, so pages are counted in document order. remaining is shared
    /// through ref: each /Page leaf either is the target (remaining 0) or decrements it. For page 2
    /// with kids [P0, Node[P1, P2]], P0 leaves 1, P1 leaves 0, and P2 is returned. Unresolvable
    /// nodes and non-reference kids are skipped without counting.
    /// </summary>
    private static IndirectReference? FindPageInTree(PdfDocument doc, IndirectReference nodeRef, ref int remaining)
    {
        var node = ResolveDictionary(doc, new IndirectReferenceToken(nodeRef));
        if (node is null) return null;

        if (node.TryGet(NameToken.Type, out var typeToken) && typeToken is NameToken type && type.Data == "Page")
        {
            if (remaining == 0)
            {
                return nodeRef;
            }
            remaining--;
            return null;
        }

        if (node.TryGet(NameToken.Kids, out var kidsToken))
        {
            var kids = ResolveArray(doc, kidsToken);
            if (kids != null)
            {
                foreach (var entry in kids.Data)
                {
                    if (entry is not IndirectReferenceToken kidRef) continue;
                    var found = FindPageInTree(doc, kidRef.Data, ref remaining);
                    if (found.HasValue) return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a direct dictionary unchanged and follows one level of indirect reference. Any other
    /// token, or a reference to a non-dictionary, yields null.
    /// </summary>
    private static DictionaryToken? ResolveDictionary(PdfDocument doc, IToken token)
    {
        if (token is DictionaryToken direct) return direct;
        if (token is IndirectReferenceToken indirect)
        {
            var obj = doc.Structure.GetObject(indirect.Data);
            return obj?.Data as DictionaryToken;
        }
        return null;
    }

    /// <summary>
    /// Same rule as ResolveDictionary, for arrays.
    /// </summary>
    private static ArrayToken? ResolveArray(PdfDocument doc, IToken token)
    {
        if (token is ArrayToken direct) return direct;
        if (token is IndirectReferenceToken indirect)
        {
            var obj = doc.Structure.GetObject(indirect.Data);
            return obj?.Data as ArrayToken;
        }
        return null;
    }

    /// <summary>
    /// Returns an empty list when the key is absent or does not resolve to an array. Entries that
    /// are not indirect references are left out, so only references reach the rewritten /Annots or
    /// /Fields.
    /// </summary>
    private static List<IndirectReferenceToken> ResolveIndirectRefArray(PdfDocument doc, DictionaryToken dict, NameToken key)
    {
        var result = new List<IndirectReferenceToken>();
        if (!dict.TryGet(key, out var token)) return result;

        var arr = ResolveArray(doc, token);
        if (arr == null) return result;

        foreach (var item in arr.Data)
        {
            if (item is IndirectReferenceToken refToken)
            {
                result.Add(refToken);
            }
        }
        return result;
    }

    /// <summary>
    /// Renders at twice the slot size, with a minimum of 200x80 pixels: 150x50 gives 300x100, and
    /// 80x30 gives 200x80. It returns zlib-compressed RGB, three bytes per pixel with rows top to
    /// bottom, matching the image dictionary's /DeviceRGB, 8 bits and /FlateDecode.
    /// </summary>
    private static (int W, int H, byte[] FlateData) RenderAppearanceRgbFlate(SigSlot slot, SignatureAppearance app)
    {
        var imageW = Math.Max(200, (int)Math.Round(slot.W * 2.0));
        var imageH = Math.Max(80, (int)Math.Round(slot.H * 2.0));

        using var bmp = new System.Drawing.Bitmap(imageW, imageH, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            var bg = System.Drawing.ColorTranslator.FromHtml("#f0fdf4");
            using (var brush = new System.Drawing.SolidBrush(bg))
            {
                g.FillRectangle(brush, 0, 0, imageW, imageH);
            }

            const float border = 4;
            var strokeCol = System.Drawing.ColorTranslator.FromHtml("#23b709");
            using (var pen = new System.Drawing.Pen(strokeCol, border))
            {
                // A pen is centred on its path, so insetting by half its width keeps the whole
                // stroke inside the bitmap.
                g.DrawRectangle(pen, border / 2f, border / 2f, imageW - border, imageH - border);

                // After this transform, drawing coordinates are in slot units: a 200-pixel image
                // for an 80-unit slot gives 2.5. The border is drawn before the transform, so its
                // coordinates are in pixels.
                var scaleX = (float)(imageW / slot.W);
                var scaleY = (float)(imageH / slot.H);
                g.ScaleTransform(scaleX, scaleY);

                // The shown time is converted to a fixed +07:00 offset, the same offset
                // FormatPdfDate uses for /M.
                var vnOffset = TimeSpan.FromHours(7);
                var signedAtVn = app.SignedAtVn.ToOffset(vnOffset);

                var lines = new[]
                {
                    "Signature Valid",
                    "Ký bởi: " + app.SubjectCn,
                    "MST: " + app.MstOrCccd,
                    $"Ký ngày: {signedAtVn:dd/MM/yyyy HH:mm:ss}",
                };

                using var textBrush = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml("#16a34a"));
                using var titleFont = new System.Drawing.Font("Times New Roman", 11, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                using var bodyFont = new System.Drawing.Font("Times New Roman", 11, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

                // The slot height minus top and bottom padding is split evenly among the lines.
                // For example, H=50 gives innerH 40 and lineH 10, with lines at y=5, 15, 25 and
                // 35.
                const float pad = 6;
                const float topPad = 5;
                var innerW = (float)slot.W - pad * 2;
                var innerH = (float)slot.H - topPad * 2;
                var lineH = innerH / lines.Length;

                // NoWrap with ellipsis trimming keeps each entry on one line inside its own
                // rectangle and shortens text that is too long.
                using var sf = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.NoWrap)
                {
                    Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
                    LineAlignment = System.Drawing.StringAlignment.Center,
                };
                for (var i = 0; i < lines.Length; i++)
                {
                    var font = i == 0 ? titleFont : bodyFont;
                    var layoutRect = new System.Drawing.RectangleF(pad, topPad + i * lineH, innerW, lineH);
                    g.DrawString(lines[i], font, textBrush, layoutRect, sf);
                }
            }
        }

        // Format24bppRgb stores blue-green-red bytes with rows padded to Stride. Each row is
        // copied and reordered into tightly packed RGB, dropping the padding; for example, width
        // 201 has 603 data bytes in a 604-byte stride.
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, imageW, imageH),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var rgb = new byte[imageW * imageH * 3];
        try
        {
            var bgrRow = new byte[Math.Abs(data.Stride)];
            for (var y = 0; y < imageH; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), bgrRow, 0, bgrRow.Length);
                var dst = y * imageW * 3;
                for (var x = 0; x < imageW; x++)
                {
                    var src = x * 3;
                    rgb[dst + x * 3 + 0] = bgrRow[src + 2];
                    rgb[dst + x * 3 + 1] = bgrRow[src + 1];
                    rgb[dst + x * 3 + 2] = bgrRow[src + 0];
                }
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }

        // ZLibStream wraps the deflate data in a zlib header and checksum, the form /FlateDecode
        // reads. Disposing the inner stream flushes it before ToArray, and leaveOpen keeps the
        // MemoryStream usable.
        using var compressed = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(rgb, 0, rgb.Length);
        }
        return (imageW, imageH, compressed.ToArray());
    }

    /// <summary>
    /// Existing keys keep their order, with override text replacing the value in place; override
    /// keys not present in the source are appended at the end. Override values are raw PDF syntax
    /// inserted as-is, while source values are re-serialized through AppendToken.
    /// </summary>
    private static void WriteModifiedDictionary(Stream output, DictionaryToken source, IReadOnlyDictionary<string, string> overrides)
    {
        var sb = new StringBuilder("<<");
        var emitted = new HashSet<string>(StringComparer.Ordinal);

        foreach (var kvp in source.Data)
        {
            emitted.Add(kvp.Key);
            sb.Append(' ').Append(FormatName(kvp.Key)).Append(' ');
            if (overrides.TryGetValue(kvp.Key, out var overrideValue))
            {
                sb.Append(overrideValue);
            }
            else
            {
                AppendToken(sb, kvp.Value);
            }
        }

        foreach (var kvp in overrides)
        {
            if (!emitted.Contains(kvp.Key))
            {
                sb.Append(' ').Append(FormatName(kvp.Key)).Append(' ').Append(kvp.Value);
            }
        }

        sb.Append(" >>");
        WriteAscii(output, sb.ToString());
    }

    /// <summary>
    /// Re-serializes a parsed token into PDF syntax, recursing into dictionaries and arrays.
    /// References become "N G R", strings are re-escaped as literals, and hex strings are written
    /// as uppercase hex.
    /// </summary>
    private static void AppendToken(StringBuilder sb, IToken token)
    {
        switch (token)
        {
            case DictionaryToken dict:
                sb.Append("<<");
                foreach (var kvp in dict.Data)
                {
                    sb.Append(' ').Append(FormatName(kvp.Key)).Append(' ');
                    AppendToken(sb, kvp.Value);
                }
                sb.Append(" >>");
                break;

            case ArrayToken arr:
                sb.Append('[');
                for (var i = 0; i < arr.Data.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    AppendToken(sb, arr.Data[i]);
                }
                sb.Append(']');
                break;

            case IndirectReferenceToken refToken:
                sb.Append(refToken.Data.ObjectNumber.ToString(CultureInfo.InvariantCulture))
                  .Append(' ')
                  .Append(refToken.Data.Generation.ToString(CultureInfo.InvariantCulture))
                  .Append(" R");
                break;

            case NameToken name:
                sb.Append(FormatName(name.Data));
                break;

            case StringToken str:
                sb.Append('(').Append(EscapePdfLiteralString(str.Data)).Append(')');
                break;

            case HexToken hex:
                sb.Append('<').Append(Convert.ToHexString(hex.Bytes.ToArray())).Append('>');
                break;

            case NumericToken num:
                // Whole numbers within long range are written without a fraction, so 3.0 gives
                // "3"; other values get up to six decimals, so 0.5 gives "0.5".
                if (Math.Abs(num.Data - Math.Truncate(num.Data)) < 1e-9 && num.Data >= long.MinValue && num.Data <= long.MaxValue)
                {
                    sb.Append(((long)num.Data).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(num.Data.ToString("0.######", CultureInfo.InvariantCulture));
                }
                break;

            case BooleanToken b:
                sb.Append(b.Data ? "true" : "false");
                break;

            case NullToken:
                sb.Append("null");
                break;

            default:
                sb.Append(token.ToString());
                break;
        }
    }

    /// <summary>
    /// For example, references 12 0 and 42 0 give "[12 0 R 42 0 R]", and an empty list gives "[]".
    /// </summary>
    private static string FormatRefArray(IReadOnlyList<IndirectReferenceToken> refs)
    {
        var sb = new StringBuilder("[");
        for (var i = 0; i < refs.Count; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(refs[i].Data.ObjectNumber.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(refs[i].Data.Generation.ToString(CultureInfo.InvariantCulture)).Append(" R");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Prefixes '/' and replaces whitespace, control, non-ASCII and delimiter characters with '#'
    /// plus two hex digits, so "A B" becomes "/A#20B".
    /// </summary>
    private static string FormatName(string name)
    {
        var sb = new StringBuilder("/");
        foreach (var ch in name)
        {
            if (ch <= 0x20 || ch >= 0x7F || ch == '#' || ch == '/' || ch == '%'
                || ch == '(' || ch == ')' || ch == '<' || ch == '>' || ch == '[' || ch == ']' || ch == '{' || ch == '}')
            {
                sb.Append('#').Append(((byte)ch).ToString("X2", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    private static string EscapePdfLiteralString(string value)
    {
        // Text beyond Latin-1 is written as UTF-16BE with its byte order mark; bytes above 0x7F as octal escapes.
        if (value.Any(ch => ch > 0xFF))
        {
            value = Encoding.Latin1.GetString([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(value)]);
        }

        var sb = new StringBuilder(value.Length);

        // After the Latin1 round trip each character holds one byte value. For example, "a(b)"
        // becomes "a\(b\)" and 'é' (0xE9) becomes "\351".
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\\\"); break;
                case '(': sb.Append("\\("); break;
                case ')': sb.Append("\\)"); break;
                case '\r': sb.Append("\\r"); break;
                case '\n': sb.Append("\\n"); break;
                default:
                    if (ch < 0x80) sb.Append(ch);
                    else sb.Append('\\').Append(Convert.ToString(ch, 8));
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Converts to +07:00 whatever the input offset, producing D:yyyyMMddHHmmss+07'00'.
    /// </summary>
    private static string FormatPdfDate(DateTimeOffset dt)
    {
        var vn = dt.ToOffset(TimeSpan.FromHours(7));
        var txt = vn.ToString("yyyyMMddHHmmss");
        return $"D:{txt}+07'00'";
    }

    /// <summary>
    /// Uses the invariant culture with up to three decimals: 100 gives "100" and 1.23456 gives
    /// "1.235".
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Consecutive object numbers are grouped into subsections, so keys {3, 42, 43, 44, 45, 46}
    /// give "3 1" followed by "42 5". Each entry is 20 bytes: a ten-digit offset, generation 00000,
    /// 'n', a space and a newline.
    /// </summary>
    private static void WriteXrefTable(Stream output, SortedDictionary<long, long> offsets)
    {
        WriteAscii(output, "xref\n");
        var sorted = offsets.Keys.ToList();

        var i = 0;
        while (i < sorted.Count)
        {
            var runStart = sorted[i];
            var runCount = 1;
            while (i + runCount < sorted.Count && sorted[i + runCount] == runStart + runCount)
            {
                runCount++;
            }
            WriteAscii(output, $"{runStart} {runCount}\n");
            for (var j = 0; j < runCount; j++)
            {
                var off = offsets[runStart + j];
                WriteAscii(output, $"{off:D10} 00000 n \n");
            }
            i += runCount;
        }
    }

    /// <summary>
    /// Encoding.ASCII turns any non-ASCII character into '?', which is why literal strings pass
    /// through EscapePdfLiteralString and names through FormatName before reaching here.
    /// </summary>
    private static void WriteAscii(Stream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }
}
