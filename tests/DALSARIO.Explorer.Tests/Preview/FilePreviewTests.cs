/*
 * Checks that FilePreview returns a text file's text, returns null for a file with binary bytes,
 * and rates a .png name as an image.
 */
using DALSARIO.Explorer.Core.Preview;

namespace DALSARIO.Explorer.Tests.Preview;

public class FilePreviewTests
{
    [Fact]
    public void ReadsTextAndRefusesBinary()
    {
        using var temp = new TempFolder();
        var text = temp.File("notiz.txt", "Grüße");
        var binary = temp.File("daten.bin");
        File.WriteAllBytes(binary, [0x4D, 0x5A, 0x00, 0x01]);

        Assert.Equal("Grüße", FilePreview.ReadText(text)?.Text);
        Assert.Null(FilePreview.ReadText(binary));
        Assert.Equal(PreviewKind.Image, FilePreview.KindOf("bild.png"));
    }
}
