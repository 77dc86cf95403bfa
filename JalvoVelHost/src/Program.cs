/*
 * Serves a browser extension over stdin and stdout, one length-prefixed JSON frame in and one out
 * per request, until input ends cleanly. Run reads each frame and hands it to Handle. Handle
 * dispatches on the request's action: listCerts returns the store's certificate list, and sign
 * finds a certificate by thumbprint, signs the base64 PDF into the given slot and returns the
 * result as base64. Any exception thrown while handling is turned into an ok:false reply carrying
 * its message, and the loop goes on. Main connects a WindowsCertStore to the console streams.
 */
using System;
using System.IO;
using System.Text.Json;
using JalvoVel.Core;

namespace JalvoVel.Host;

/// <summary>
/// Native Messaging host: answers listCerts and sign requests from the browser extension, one frame
/// per request. Nothing but frames is written to stdout.
/// </summary>
public static class Program
{
    private sealed record Request(string? Action, string? Thumbprint, string? PdfBase64, SigSlot? Slot);

    public static int Main()
    {
        using var stdin = Console.OpenStandardInput();
        using var stdout = Console.OpenStandardOutput();
        Run(new WindowsCertStore(), stdin, stdout);
        return 0;
    }

    /// <summary>Answers each frame until a clean EOF. A request that fails gets ok:false and the loop reads on.</summary>
    public static void Run(ICertStore store, Stream input, Stream output)
    {
        // Reading sits outside the try, so a framing error such as a truncated header ends Run
        // instead of getting a reply.
        while (NativeFraming.ReadMessage(input) is { } json)
        {
            try
            {
                NativeFraming.WriteMessage(output, Handle(store, json));
            }
            catch (Exception ex)
            {
                // Only the exception message is sent, so bad JSON, an unknown action and a signing
                // failure all get the same reply shape.
                NativeFraming.WriteMessage(output, JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
            }
        }
    }

    private static string Handle(ICertStore store, string json)
    {
        // The Web options match the camelCase keys the extension sends, such as pdfBase64. A body
        // of literal null deserializes to null, hence the throw.
        var request = JsonSerializer.Deserialize<Request>(json, JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("Empty request.");
        switch (request.Action)
        {
            case "listCerts":
                return JsonSerializer.Serialize(new { ok = true, certs = store.ListCerts() });

            case "sign":
                // The error echoes the thumbprint exactly as sent; the tests rely on this, for
                // example with "00 11 22".
                using (var cert = store.FindByThumbprint(request.Thumbprint ?? string.Empty)
                    ?? throw new InvalidOperationException($"No eligible certificate with thumbprint '{request.Thumbprint}'."))
                {
                    var info = CertStoreService.ToCertInfo(cert);
                    // One timestamp feeds both the visible appearance and the signing time, so the
                    // two agree.
                    var now = DateTimeOffset.Now;
                    var pdf = PdfIncrementalSigner.Sign(
                        Convert.FromBase64String(request.PdfBase64 ?? string.Empty),
                        request.Slot!,
                        cert,
                        new SignatureAppearance(info.SubjectCN, info.MstOrCccd, now),
                        now);
                    return JsonSerializer.Serialize(new { ok = true, pdfBase64 = Convert.ToBase64String(pdf) });
                }

            default:
                throw new InvalidOperationException($"Unknown action '{request.Action}'.");
        }
    }
}
