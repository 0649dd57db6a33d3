/*
 * Reads a mode and an output folder from the command line, then compresses each remaining image
 * with one shared Compressor, either lossless or lossy at the given quality. After each file it
 * prints the file's size before and after compression. It stops with exit code 1 on bad usage or
 * at the first file that fails, so files before it stay compressed and later files are never
 * tried.
 */
using System;
using System.IO;
using CaeCompressor;

namespace Example
{
    // Compresses the images named on the command line into OUTPUT_DIR and prints their sizes.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Quality 0 stands for "lossless".
            var quality = 0;
            // "lossless" short-circuits and leaves quality at 0. "75" parses to quality 75. "0"
            // and "abc" both end here: 0 falls outside 1 to 100, and a failed TryParse also sets
            // quality to 0.
            if (args.Length < 3 || (args[0] != "lossless" && !(int.TryParse(args[0], out quality) && quality >= 1 && quality <= 100)))
            {
                Console.Error.WriteLine("usage: Example lossless|N(1-100) OUTPUT_DIR IMAGE...");
                return 1;
            }

            var compressor = new Compressor();
            // caesiumclt.exe runs in the library's folder, so it gets full paths.
            var outputDir = Path.GetFullPath(args[1]);
            for (var i = 2; i < args.Length; i++)
            {
                var inputFile = Path.GetFullPath(args[i]);
                try
                {
                    if (quality == 0)
                    {
                        compressor.CompressImageLossless(inputFile, outputDir);
                    }
                    else
                    {
                        // Only the quality comes from the user; the other two settings are fixed
                        // for every file.
                        compressor.CompressImageLossy(inputFile, outputDir, new LossyInputSettings(null, quality, true));
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }

                // The output is looked up in outputDir under the input's own file name, which is
                // where the compressor writes it.
                var name = Path.GetFileName(inputFile);
                Console.WriteLine("{0}: {1} -> {2} bytes", name, new FileInfo(inputFile).Length,
                    new FileInfo(Path.Combine(outputDir, name)).Length);
            }
            return 0;
        }
    }
}
