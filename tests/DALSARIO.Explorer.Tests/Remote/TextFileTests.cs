/*
 * Checks that TextFile.Decode detects the encoding and the line ending of raw bytes and rejects
 * binary data. Encode writes text back with the same BOM and line ending, so an unchanged file
 * round-trips byte for byte.
 */
using System.Text;
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer.Tests.Remote;

public class TextFileTests
{
    [Fact]
    public void BomAndCrLfSurviveDecodeAndEncode()
    {
        byte[] bytes = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("Grüße\r\nZeile 2\r\n")];

        var file = TextFile.Decode(bytes)!;

        Assert.Equal((TextEncoding.Utf8Bom, LineEnding.CrLf), (file.Encoding, file.LineEnding));
        Assert.Equal(bytes, file.Encode(file.Text));
    }

    [Fact]
    public void TypedLfIsWrittenWithTheFilesCrLf()
    {
        var file = TextFile.Decode(Encoding.UTF8.GetBytes("a\r\nb\r\n"))!;

        // The edited text ends its new line with a bare LF; Encode writes every line break as the
        // file's detected CRLF.
        Assert.Equal(Encoding.UTF8.GetBytes("a\r\nb\r\nneu\r\n"), file.Encode("a\r\nb\r\nneu\n"));
    }

    [Fact]
    public void BytesWithNulAreBinary() =>
        Assert.Null(TextFile.Decode([(byte)'M', (byte)'Z', 0, 0, 0x90]));
}
