/*
 * Tests the length-prefixed framing: sync and async round trips, a clean end of stream, and errors
 * for a truncated header, out-of-range lengths and empty outbound messages.
 */
using JalvoVel.Host;

namespace JalvoVel.Tests;

public class NativeFramingTests
{
    [Fact]
    public async Task FrameWrittenIsReadBack_SyncAndAsync()
    {
        // é takes two bytes in UTF-8, so the header must count bytes, not characters.
        const string message = """{"action":"listCerts","note":"é"}""";
        using var stream = new MemoryStream();
        NativeFraming.WriteMessage(stream, message);
        await NativeFraming.WriteMessageAsync(stream, """{"ok":true}""");
        stream.Position = 0;

        // The first four bytes, read the way BitConverter reads them on this machine, hold the
        // message's byte count.
        Assert.Equal(System.Text.Encoding.UTF8.GetByteCount(message), BitConverter.ToInt32(stream.GetBuffer(), 0));
        Assert.Equal(message, await NativeFraming.ReadMessageAsync(stream));
        Assert.Equal("""{"ok":true}""", NativeFraming.ReadMessage(stream));
        Assert.Null(NativeFraming.ReadMessage(stream));
    }

    [Fact]
    public async Task EofInsideHeaderThrows()
    {
        // Two bytes are only half of a four-byte header, so this is a truncated header and not a
        // clean end of stream.
        Assert.Throws<EndOfStreamException>(() => NativeFraming.ReadMessage(new MemoryStream([5, 0])));
        await Assert.ThrowsAsync<EndOfStreamException>(() => NativeFraming.ReadMessageAsync(new MemoryStream([5, 0])));
    }

    [Theory]
    [InlineData(0x00, 0x00, 0x00, 0x00)]
    [InlineData(0x01, 0x00, 0x10, 0x00)]
    [InlineData(0xFF, 0xFF, 0xFF, 0xFF)]
    public void LengthOutsideRangeThrows(byte b0, byte b1, byte b2, byte b3)
    {
        Assert.Throws<InvalidDataException>(() => NativeFraming.ReadMessage(new MemoryStream([b0, b1, b2, b3, (byte)'{'])));
    }

    [Fact]
    public void EmptyOutboundMessageIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => NativeFraming.WriteMessage(new MemoryStream(), string.Empty));
    }
}
