using VelmeVex.Model;
using Xunit;

namespace VelmeVex.Tests
{
    public class FileTransferItemTests
    {
        [Theory]
        [InlineData(0L, "0 Bytes")]
        [InlineData(1024L, "1024 Bytes")]
        [InlineData(1536L, "2 Kb")]
        [InlineData(5L * 1024 * 1024, "5 Mb")]
        [InlineData(3L * 1024 * 1024 * 1024, "3 Gb")]
        public void SizeIsShownInTheLargestUnitAboveOne(long bytes, string text)
        {
            Assert.Equal(text, FileTransferItem.ToPrettySize(bytes));
        }
    }
}
