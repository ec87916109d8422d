/*
 * Checks ByteSize.Format: sizes below 1024 stay in B, larger ones divide by 1024 per unit up to TB
 * with the culture's decimal separator, so 3 PiB shows as 3072 TB.
 */
using System.Globalization;
using DALSARIO.Explorer.Core.FileSystem;

namespace DALSARIO.Explorer.Tests.FileSystem;

public class ByteSizeTests
{
    [Theory]
    [InlineData(1023L, "de-DE", "1023 B")]
    [InlineData(1536L, "de-DE", "1,5 KB")]
    [InlineData(1536L, "en-US", "1.5 KB")]
    [InlineData(3L * 1024 * 1024 * 1024 / 2, "en-US", "1.5 GB")]
    [InlineData(3L * 1024 * 1024 * 1024 * 1024 * 1024, "de-DE", "3072 TB")]
    public void FormatsInStepsOf1024WithTheCulturesSeparator(long bytes, string culture, string expected) =>
        Assert.Equal(expected, ByteSize.Format(bytes, new CultureInfo(culture)));
}
