// Stand-in for caesiumclt.exe, the command-line compressor that CaeCompressor bundles. It takes the
// command line that Compressor.AppendArguments builds, -q N -Q [-e] -o "DIR" "FILE" [FILE...], and
// hands the work to Debian's jpegoptim (JPEG), optipng (lossless PNG) and pngquant (lossy PNG).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Caesiumclt
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // -q 0 is lossless, 1 to 100 lossy at that quality; -e keeps the metadata.
            var quality = 0;
            var keeps = false;
            string outputDir = null;
            var inputFiles = new List<string>();

            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-q":
                        quality = int.Parse(args[++i]);
                        break;
                    case "-o":
                        outputDir = args[++i];
                        break;
                    case "-e":
                        keeps = true;
                        break;
                    case "-Q":
                        // Quiet: this stand-in never writes to stdout.
                        break;
                    default:
                        if (args[i].StartsWith("-"))
                        {
                            return Fail("unknown option " + args[i]);
                        }
                        inputFiles.Add(args[i]);
                        break;
                }
            }

            Directory.CreateDirectory(outputDir);
            foreach (var inputFile in inputFiles)
            {
                if (!File.Exists(inputFile))
                {
                    return Fail("input file not found: " + inputFile);
                }

                var head = new byte[4];
                using (var stream = File.OpenRead(inputFile))
                {
                    stream.Read(head, 0, head.Length);
                }
                var outputFile = Path.Combine(outputDir, Path.GetFileName(inputFile));
                int exitCode;

                if (head[0] == 0xFF && head[1] == 0xD8)
                {
                    // --force writes the output even when it is not smaller, --overwrite over an old one.
                    // The folder is quoted as Compressor quotes it: it may end in a backslash.
                    exitCode = Run("jpegoptim", string.Format("--quiet --force --overwrite{0}{1} --dest={2} \"{3}\"",
                        keeps ? "" : " --strip-all", quality > 0 ? " --max=" + quality : "", Quote(outputDir), inputFile));
                }
                else if (head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
                {
                    if (quality > 0)
                    {
                        exitCode = Run("pngquant", string.Format("--force --quality 0-{0}{1} --output \"{2}\" \"{3}\"",
                            quality, keeps ? "" : " --strip", outputFile, inputFile));
                    }
                    else
                    {
                        // optipng refuses an output that exists.
                        if (Path.GetFullPath(outputFile) != Path.GetFullPath(inputFile))
                        {
                            File.Delete(outputFile);
                        }
                        exitCode = Run("optipng", string.Format("-quiet -o2{0} -out \"{1}\" \"{2}\"",
                            keeps ? "" : " -strip all", outputFile, inputFile));
                    }
                }
                else
                {
                    return Fail("not a JPEG or PNG file: " + inputFile);
                }

                if (exitCode != 0)
                {
                    return exitCode;
                }
            }
            return 0;
        }

        private static int Run(string tool, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("caesiumclt: " + message);
            return 1;
        }
    }
}
