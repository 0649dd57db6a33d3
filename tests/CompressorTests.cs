/*
 * xUnit tests that run Compressor on photo.jpg and graphic.png, writing into fresh random
 * temporary folders. They check pixel-exact lossless output, whether metadata is kept or dropped
 * (by searching for a marker string), and that output size follows quality. They also cover
 * writing or reusing the tool in CaeToolPath, timeouts and tool failures that leave the instance
 * usable, credential copying, and argument checks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security;
using System.Text;
using Xunit;

namespace CaeCompressor.Tests
{
    // One class, so that no two tests write caesiumclt.exe into the same folder at once.
    public class CompressorTests
    {
        // The comment and EXIF Artist of photo.jpg, and the text chunk of graphic.png.
        private const string Marker = "CaeCompressor test";
        /// <summary>
        /// Resolved from the AppDomain base directory, so the images must be copied next to the
        /// test assembly.
        /// </summary>
        private static readonly string Images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");
        private static readonly string Photo = Path.Combine(Images, "photo.jpg");
        private static readonly string Graphic = Path.Combine(Images, "graphic.png");

        private static string NewDir()
        {
            // Only a name is made here; output folders are never created by the tests, so the
            // compressor is expected to create them.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        private static bool HasMarker(string file)
        {
            // Decoding as ASCII turns every byte above 0x7F into '?', so the ASCII marker is found
            // wherever it sits as plain text in a JPEG comment, an EXIF field or a PNG chunk.
            return File.ReadAllText(file, Encoding.ASCII).Contains(Marker);
        }

        private static long Size(string dir, string name)
        {
            // FileInfo.Length throws FileNotFoundException if the compressor wrote no file of that
            // name.
            return new FileInfo(Path.Combine(dir, name)).Length;
        }

        [Fact]
        public void LosslessWritesTheImageIntoTheFolderWithItsPixelsAndMetadata()
        {
            var dir = NewDir();
            new Compressor().CompressImageLossless(Photo, dir);

            var output = Path.Combine(dir, "photo.jpg");
            Assert.True(HasMarker(output));
            using (var before = new Bitmap(Photo))
            using (var after = new Bitmap(output))
            {
                // Comparing sizes first keeps the GetPixel loops inside the bounds of both
                // bitmaps.
                Assert.Equal(before.Size, after.Size);
                for (var x = 0; x < before.Width; x++)
                {
                    for (var y = 0; y < before.Height; y++)
                    {
                        // Any change to any pixel's ARGB value fails the test, so even one altered
                        // pixel counts as lossy.
                        Assert.Equal(before.GetPixel(x, y).ToArgb(), after.GetPixel(x, y).ToArgb());
                    }
                }
            }
        }

        [Fact]
        public void LossyDefaultShrinksAndKeepsMetadata()
        {
            var dir = NewDir();
            new Compressor().CompressImageLossy(Photo, dir);

            Assert.True(Size(dir, "photo.jpg") < new FileInfo(Photo).Length);
            Assert.True(HasMarker(Path.Combine(dir, "photo.jpg")));

            // A folder that ends in a backslash, as "C:\out\" does on Windows.
            dir = NewDir() + "\\";
            new Compressor().CompressImageLossy(Photo, dir);
            // Path.Combine adds no second separator after the trailing backslash.
            Assert.True(File.Exists(Path.Combine(dir, "photo.jpg")));
        }

        [Fact]
        public void LosslessSettingsDropMetadataAndCompressTheCustomInputsToo()
        {
            var dir = NewDir();
            // The first setting is extra input paths, quoted as on a command line, so graphic.png
            // lands in the same folder; false is expected to drop metadata.
            new Compressor().CompressImageLossless(Photo, dir, new LosslessInputSettings("\"" + Graphic + "\"", false));

            Assert.False(HasMarker(Path.Combine(dir, "photo.jpg")));
            Assert.False(HasMarker(Path.Combine(dir, "graphic.png")));
        }

        [Fact]
        public void LossyLowQualityIsSmallerThanHigh()
        {
            var low = NewDir();
            var high = NewDir();
            var compressor = new Compressor();
            // Both runs differ only in quality, 10 against 90, and the test needs a strictly
            // smaller file at 10.
            compressor.CompressImageLossy(Graphic, low, new LossyInputSettings(null, 10, true));
            compressor.CompressImageLossy(Graphic, high, new LossyInputSettings(null, 90, true));

            Assert.True(Size(low, "graphic.png") < Size(high, "graphic.png"));
        }

        [Fact]
        public void ToolIsWrittenWhenMissingAndUsedAsItIsWhenThere()
        {
            // An empty folder forces the compressor to write caesiumclt.exe there before running
            // it.
            var compressor = new Compressor { CaeToolPath = NewDir() };
            Directory.CreateDirectory(compressor.CaeToolPath);
            var dir = NewDir();
            compressor.CompressImageLossless(Photo, dir);
            Assert.True(File.Exists(Path.Combine(compressor.CaeToolPath, "caesiumclt.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "photo.jpg")));

            compressor.CaeToolPath = NewDir();
            Directory.CreateDirectory(compressor.CaeToolPath);
            var notAProgram = Path.Combine(compressor.CaeToolPath, "caesiumclt.exe");
            // A file that already has the tool's name must be run as it is: starting it fails, and
            // its text must be unchanged afterwards.
            File.WriteAllText(notAProgram, "not a program");
            Assert.ThrowsAny<Exception>(() => compressor.CompressImageLossless(Photo, NewDir()));
            Assert.Equal("not a program", File.ReadAllText(notAProgram));
        }

        [Fact]
        public void TimeoutAbortsTheToolAndTheInstanceGoesOn()
        {
            // At 1 ms the tool cannot finish, so the call must throw exactly Exception with
            // "timeout" in its message.
            var compressor = new Compressor { ExecutionTimeout = TimeSpan.FromMilliseconds(1) };
            var ex = Assert.Throws<Exception>(() => compressor.CompressImageLossless(Photo, NewDir()));
            Assert.Contains("timeout", ex.Message);

            // The same instance must work again once the timeout is long enough.
            compressor.ExecutionTimeout = TimeSpan.FromMinutes(1);
            var dir = NewDir();
            compressor.CompressImageLossless(Photo, dir);
            Assert.True(File.Exists(Path.Combine(dir, "photo.jpg")));
        }

        [Fact]
        public void CredentialCopiesOnlyItsNonNullFields()
        {
            var password = new SecureString();
            var compressor = new Compressor
            {
                CaeProcessUser = new UserCredential { Domain = "domain", UserName = "someone", Password = password }
            };
            var startInfo = new ProcessStartInfo();
            compressor.InitStartInfo(startInfo);
            Assert.Equal("domain", startInfo.Domain);
            Assert.Equal("someone", startInfo.UserName);
            // The exact SecureString instance is expected, not a copy.
            Assert.Same(password, startInfo.Password);

            compressor.CaeProcessUser = new UserCredential { UserName = "other" };
            // Reusing the same ProcessStartInfo shows that null Domain and Password are skipped,
            // so the earlier values remain.
            compressor.InitStartInfo(startInfo);
            Assert.Equal("domain", startInfo.Domain);
            Assert.Equal("other", startInfo.UserName);
            Assert.Same(password, startInfo.Password);
        }

        [Fact]
        public void BadArgumentsThrow()
        {
            var compressor = new Compressor();
            Assert.Throws<ArgumentNullException>(() => compressor.CompressImageLossless(null, NewDir()));
            Assert.Throws<ArgumentNullException>(() => compressor.CompressImageLossless(Photo, null));
            Assert.Throws<FileNotFoundException>(() => compressor.CompressImageLossless(Path.Combine(Images, "missing.jpg"), NewDir()));
        }

        [Fact]
        public void FailingToolThrowsAndTheInstanceGoesOn()
        {
            // A bounded timeout makes a hang from an undrained error stream end as a failure
            // instead of blocking the run.
            var compressor = new Compressor { ExecutionTimeout = TimeSpan.FromSeconds(20) };
            // More error text than a pipe holds, which must reach the exception.
            var option = "--" + new string('x', 100000);
            // The option reaches caesiumclt, which prints "unknown option" followed by the whole
            // argument to stderr and exits with 1.
            var ex = Assert.Throws<Exception>(() => compressor.CompressImageLossy(Photo, NewDir(), new LossyInputSettings(option, 80, true)));
            // The full 100000-character option must appear in the message, so all of stderr has to
            // be read.
            Assert.Contains("unknown option " + option, ex.Message);

            var dir = NewDir();
            compressor.CompressImageLossy(Photo, dir);
            Assert.True(File.Exists(Path.Combine(dir, "photo.jpg")));
        }
    }
}
