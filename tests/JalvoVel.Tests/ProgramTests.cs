/*
 * Runs Program.Run end to end against the real WindowsCertStore. The constructor adds a test CA
 * and leaf to CurrentUser\My, and Dispose removes them, so each test sees exactly these extra
 * certificates. Converse writes every request as a frame into one stream and runs the loop until
 * that stream ends. It then reads back every reply frame and requires one reply per request.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using JalvoVel.Host;

namespace JalvoVel.Tests;

/// <summary>Runs the host's loop with the real WindowsCertStore on certificates added to CurrentUser\My.</summary>
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// These are kept so Dispose can remove the same certificates it added.
    /// </summary>
    private readonly X509Certificate2 _ca;
    private readonly X509Certificate2 _leaf;

    public ProgramTests()
    {
        (_ca, _leaf) = TestData.CaAndLeaf("CN=JalvoVel Test Leaf");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // ReadWrite is needed for Add and Remove. Read-only access would throw.
        store.Open(OpenFlags.ReadWrite);
        store.Add(_ca);
        store.Add(_leaf);
    }

    public void Dispose()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_ca);
        store.Remove(_leaf);
    }

    private static List<JsonElement> Converse(params string[] requests)
    {
        using var input = new MemoryStream();
        foreach (var request in requests)
        {
            NativeFraming.WriteMessage(input, request);
        }

        input.Position = 0;
        using var output = new MemoryStream();
        // Run returns once it reaches the clean end of the pre-filled input.
        Program.Run(new WindowsCertStore(), input, output);
        output.Position = 0;
        var replies = new List<JsonElement>();
        while (NativeFraming.ReadMessage(output) is { } reply)
        {
            replies.Add(JsonDocument.Parse(reply).RootElement);
        }

        // Failed requests still get a reply, so the counts must match one to one.
        Assert.Equal(requests.Length, replies.Count);
        return replies;
    }

    private static string SignRequest(string thumbprint, byte[] pdf)
        => JsonSerializer.Serialize(new
        {
            action = "sign",
            thumbprint,
            pdfBase64 = Convert.ToBase64String(pdf),
            slot = new { page = 0, x = 50, y = 50, w = 200, h = 80 },
        });

    [Fact]
    public void ListsTheLeafAndSignsWithIt()
    {
        // The thumbprint is sent as spaced lowercase pairs, for example "AB12CD" becomes "ab 12
        // cd", to show that sign finds the certificate from that form.
        var spacedLower = string.Join(' ', _leaf.Thumbprint.ToLowerInvariant().Chunk(2).Select(pair => new string(pair)));

        var replies = Converse("""{"action":"listCerts"}""", SignRequest(spacedLower, TestData.Pdf(pages: 1)));

        Assert.True(replies[0].GetProperty("ok").GetBoolean());
        var certs = replies[0].GetProperty("certs").EnumerateArray().ToList();
        var listed = Assert.Single(certs, c => c.GetProperty("thumbprint").GetString() == _leaf.Thumbprint);
        Assert.Equal("JalvoVel Test Leaf", listed.GetProperty("subjectCN").GetString());
        // The CA carries DigitalSignature and a private key, yet the listing must not include it.
        Assert.DoesNotContain(certs, c => c.GetProperty("thumbprint").GetString() == _ca.Thumbprint);

        Assert.True(replies[1].GetProperty("ok").GetBoolean(), replies[1].ToString());
        var signed = Convert.FromBase64String(replies[1].GetProperty("pdfBase64").GetString()!);
        Assert.Equal(_leaf.Thumbprint, TestData.VerifyLastSignature(signed).SignerInfos[0].Certificate!.Thumbprint);
    }

    [Fact]
    public void FailedRequestsGetOkFalseAndTheLoopReadsOn()
    {
        var replies = Converse(
            """{"action":"nope"}""",
            SignRequest("00 11 22", TestData.Pdf(pages: 1)),
            "not json",
            """{"action":"listCerts"}""");

        Assert.Equal("Unknown action 'nope'.", replies[0].GetProperty("error").GetString());
        Assert.Contains("00 11 22", replies[1].GetProperty("error").GetString());
        Assert.All(replies[..3], r => Assert.False(r.GetProperty("ok").GetBoolean()));
        Assert.True(replies[3].GetProperty("ok").GetBoolean());
    }
}
