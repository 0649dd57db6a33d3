/*
 * Two settings holders feed Compressor's argument builder, which turns Quality into the -q value
 * and Keeps into the -e flag, and appends CustomInputArgs unquoted at the end; null settings there
 * become the class's Default instance.
 */
using System;

namespace CaeCompressor
{
    public class LosslessInputSettings
    {
        public string CustomInputArgs { get; set; }

        /// <summary>
        /// Get-only and set to 0 by both constructors, so lossless runs always pass "-q 0 -Q".
        /// </summary>
        public int Quality { get; }

        public bool Keeps { get; set; }

        public LosslessInputSettings(string customInputArgs, bool keeps)
        {
            CustomInputArgs = customInputArgs;
            Keeps = keeps;
            Quality = 0;
        }

        public LosslessInputSettings()
        {
            Keeps = true;
            Quality = 0;
        }

        public override string ToString()
        {
            return String.Format("Lossless[Quality:{0}, Keeps:{1}, CustomInputArgs:{2}]", Quality, Keeps,
                CustomInputArgs);
        }

        /// <summary>
        /// One shared instance used whenever no settings are given, so changing its Keeps or
        /// CustomInputArgs affects every such call.
        /// </summary>
        public static LosslessInputSettings Default = new LosslessInputSettings();
    }

    public class LossyInputSettings
    {
        public string CustomInputArgs { get; set; }

        public int Quality { get; set; }

        public bool Keeps { get; set; }

        public LossyInputSettings(string customInputArgs, int quality, bool keeps)
        {
            CustomInputArgs = customInputArgs;
            Quality = quality;
            Keeps = keeps;
        }

        public LossyInputSettings()
        {
            // Emitted as "-q 80 -Q".
            Quality = 80;
            Keeps = true;
        }

        public override string ToString()
        {
            return String.Format("Lossy[Quality:{0}, Keeps:{1}, CustomInputArgs:{2}]", Quality, Keeps,
                CustomInputArgs);
        }

        public static LossyInputSettings Default = new LossyInputSettings();
    }
}
