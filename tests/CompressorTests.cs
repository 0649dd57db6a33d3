using System;
using System.IO;
using Xunit;

namespace CaeCompressor.Tests
{
    // One class, so that no two tests write caesiumclt.exe into the same folder at once.
    public class CompressorTests
    {
        private static readonly string Images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");
        private static readonly string Photo = Path.Combine(Images, "photo.jpg");

        private static string NewDir()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        [Fact]
        public void LosslessWritesTheImageIntoTheFolder()
        {
            var dir = NewDir();
            new Compressor().CompressImageLossless(Photo, dir);

            Assert.True(File.Exists(Path.Combine(dir, "photo.jpg")));
        }
    }
}
