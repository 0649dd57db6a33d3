using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using CaeCompressor.Properties;

namespace CaeCompressor
{
    internal enum CompressionType
    {
        //Lossy Format
        Lossy,
        //Lossless Format
        Lossless
    }

    public class Compressor
    {
        //The path of caesiumclt.exe.
        public string CaeToolPath { get; set; }

        //caesiumclt.exe 기본값: 바이너리 내부에 캐슘(CaeSium) 오픈소스 압축툴과 함께 포함시킴 
        public string CaeExeName { get; set; }
        //Caeseium tool execution timeout
        public TimeSpan? ExecutionTimeout { get; set; }

        //Process run as a user
        public UserCredential CaeProcessUser { get; set; }

        //Caeseium tool Process instance
        private Process CaeProcess;

        public Compressor()
        {
            CaeToolPath = AppDomain.CurrentDomain.BaseDirectory;

            if (string.IsNullOrEmpty(CaeToolPath))
            {
                // Fallback when the domain has no base directory. It uses the folder this assembly
                // was loaded from.
                CaeToolPath = Path.GetDirectoryName(typeof(Compressor).Assembly.Location);
            }

            CaeExeName = "caesiumclt.exe";
        }

        /*
         * Compress a image "inputFile" to a directory "outputDir" in Lossless format with  default inputSettings.
         * @param inputFile path of image file to compress
         * @param outputDir path of directory that compressed image file will be stored. 
         */
        public void CompressImageLossless(string inputFile, string outputDir)
        {
            CompressImage(inputFile, outputDir, CompressionType.Lossless, null, null);
        }

        /*
         * Compress a image "inputFile" to a directory "outputDir" in Lossy format with default inputSettings.
         * @param inputFile path of image file to compress
         * @param outputDir path of directory that compressed image file will be stored. 
         */
        public void CompressImageLossy(string inputFile, string outputDir)
        {
            CompressImage(inputFile, outputDir, CompressionType.Lossy, null, null);
        }

        /*
         * Compress a image "inputFile" to a directory "outputDir" in Lossless format with specified inputSettings.
         * @param inputSettings an encoding settings for generating compressed image.
         */
        public void CompressImageLossless(string inputFile, string outputDir, LosslessInputSettings inputSettings)
        {
            CompressImage(inputFile, outputDir, CompressionType.Lossless, null, inputSettings);
        }

        /*
         * Compress a image "inputFile" to a directory "outputDir" in Lossy format with specified inputSettings.
         * @param inputSettings an encoding settings for generating compressed image.
         */
        public void CompressImageLossy(string inputFile, string outputDir, LossyInputSettings inputSettings)
        {
            CompressImage(inputFile, outputDir, CompressionType.Lossy, inputSettings, null);
        }

        /*
        * Compress image file as Lossy or Lossless as additional options loaded in settings.
        */
        private void CompressImage(string inputFile, string outputDir, CompressionType compressionType,
            LossyInputSettings lossyInputSettings, LosslessInputSettings losslessInputSettings)
        {
            try
            {
                //Check args validity.
                if (inputFile == null)
                {
                    throw new ArgumentNullException("inputFile");
                }

                else if (!File.Exists(inputFile))
                {
                    throw new FileNotFoundException("inputFile Not Found", inputFile);
                }

                if (outputDir == null)
                {
                    throw new ArgumentNullException("outputDir");
                }

                //Create caesiumclt.exe
                EnsureExeExists();

                //Set caesiumclt.exe as default and append arguments.
                var executable = GetCaeExePath();
                var arguments = AppendArguments(inputFile, outputDir, compressionType, lossyInputSettings, losslessInputSettings);
                var startInfo = new ProcessStartInfo(executable, arguments);

                // hide console window
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                // UseShellExecute must be false for stream redirection and for starting the
                // process under the credentials set in InitStartInfo.
                startInfo.UseShellExecute = false;
                // BaseDirectory ends with a separator, so GetDirectoryName of "C:\app\" returns
                // "C:\app" itself rather than its parent.
                startInfo.WorkingDirectory = Path.GetDirectoryName(CaeToolPath);
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                // update start info to run under another user
                InitStartInfo(startInfo);

                //Open up cae Process if CaeProcess are not read already.
                if (CaeProcess != null)
                {
                    throw new InvalidOperationException("caesium-clt process is already started");
                }
                CaeProcess = Process.Start(startInfo);
                // Both pipes are drained, so the tool never blocks on a full one; its error text
                // goes into the exception below.
                CaeProcess.BeginOutputReadLine();
                var errorText = CaeProcess.StandardError.ReadToEndAsync();

                // wait for cae process to exit
                WaitCaeProcessForExit();

                // if error occurred during work
                if (CaeProcess.ExitCode != 0)
                {
                    throw new Exception("Some error occured in caesium-clt process: " + errorText.Result);
                }

                // Clearing the field after a successful run lets the same instance compress the
                // next file.
                CaeProcess.Close();
                CaeProcess = null;
            }
            // on any error, terminate caesium-clt process
            catch (Exception)
            {
                // This kills or releases the process so the instance is usable again. The bare
                // throw below keeps the original stack trace.
                EnsureCaeProcessStopped();

                // rethrow exception
                throw;
            }
        }

        // Wait for cae process to exit
        protected void WaitCaeProcessForExit()
        {
            // checking process was aborted
            if (CaeProcess == null)
            {
                // CaeProcess is null if EnsureCaeProcessStopped already ran.
                throw new Exception("caesium-clt process was aborted");
            }
            // wait for process to exit
            if (!CaeProcess.HasExited)
            {

                // A null timeout waits int.MaxValue ms, about 24.8 days. Otherwise a 30-second
                // TimeSpan becomes 30000 ms. On timeout the process is killed before the
                // exception, so no child process is left running.
                if (!CaeProcess.WaitForExit(ExecutionTimeout.HasValue ? (int)ExecutionTimeout.Value.TotalMilliseconds : int.MaxValue))
                {
                    EnsureCaeProcessStopped();

                    throw new Exception("caesium-clt process exceeded execution timeout and was aborted");
                }
            }
        }

        /*
        * Build the command line arguments for caesiumclt.exe.
        */
        private string AppendArguments(string inputFile, string outputDir, CompressionType compressionType,
            LossyInputSettings lossyInputSettings, LosslessInputSettings losslessInputSettings)
        {
            var cmd = new StringBuilder();

            if (compressionType == CompressionType.Lossy)
            {

                if (lossyInputSettings == null)
                {
                    lossyInputSettings = LossyInputSettings.Default;
                }

                // The output directory and input file are quoted by Quote, so paths with spaces or
                // a trailing backslash stay single arguments. CustomInputArgs is appended unquoted
                // at the end, exactly as given.
                cmd.AppendFormat("-q {0} -Q", lossyInputSettings.Quality);

                if (lossyInputSettings.Keeps)
                {
                    //Preserve file metadata.
                    cmd.Append(" -e");
                }
                // Output directory and input file.
                cmd.AppendFormat(" -o {0} {1}", Quote(outputDir), Quote(inputFile));

                if (lossyInputSettings.CustomInputArgs != null)
                {
                    cmd.AppendFormat(" {0}", lossyInputSettings.CustomInputArgs);
                }
            }

            else
            {
                if (losslessInputSettings == null)
                {
                    losslessInputSettings = LosslessInputSettings.Default;
                }

                // Lossless settings always emit "-q 0 -Q".
                cmd.AppendFormat("-q {0} -Q", losslessInputSettings.Quality);

                if (losslessInputSettings.Keeps)
                {
                    cmd.Append(" -e");
                }

                cmd.AppendFormat(" -o {0} {1}", Quote(outputDir), Quote(inputFile));

                if (losslessInputSettings.CustomInputArgs != null)
                {
                    cmd.AppendFormat(" {0}", losslessInputSettings.CustomInputArgs);
                }
            }

            return cmd.ToString();
        }

        // Quotes one argument as a Windows command line is split: backslashes before a quote or at
        // the end are doubled, and a quote inside is escaped.
        private static string Quote(string argument)
        {
            return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        protected void EnsureCaeProcessStopped()
        {
            if (CaeProcess == null)
            {
                return;
            }

            // An exited process only needs its handle released. Kill is reserved for one still
            // running.
            if (CaeProcess.HasExited)
            {
                CaeProcess.Close();
                CaeProcess = null;
                return;
            }

            // If Kill fails, the field is left set and the exception propagates.
            CaeProcess.Kill();
            CaeProcess.Close();
            CaeProcess = null;
        }

        internal string GetCaeExePath()
        {
            return Path.Combine(CaeToolPath, CaeExeName);
        }

        internal void InitStartInfo(ProcessStartInfo startInfo)
        {
            // Only non-null fields are copied, so a credential with just a UserName runs as that
            // user with no domain or password set.
            if (CaeProcessUser != null)
            {
                if (CaeProcessUser.Domain != null)
                {
                    startInfo.Domain = CaeProcessUser.Domain;
                }
                if (CaeProcessUser.UserName != null)
                {
                    startInfo.UserName = CaeProcessUser.UserName;
                }
                if (CaeProcessUser.Password != null)
                {
                    startInfo.Password = CaeProcessUser.Password;
                }
            }
        }

        private void EnsureExeExists()
        {
            var caeExePath = GetCaeExePath();

            // An existing file with this name is used as is. It is not compared with the bundled
            // resource.
            if (File.Exists(caeExePath))
            {
                return;
            }

            using (var sourceFile = new MemoryStream(Resources.caesiumclt))
            {
                // FileMode.Create overwrites any partial file, and FileShare.None blocks other
                // readers until the copy finishes.
                using (var destFile = new FileStream(caeExePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    sourceFile.CopyTo(destFile);
                }
            }
        }
    }
}
