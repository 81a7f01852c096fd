using System;
using System.IO;

using NLog;

namespace PELSATOR
{
    /// <summary>
    /// Checks the new licence, or the one kept from an earlier installation, with the main
    /// application's licence program.
    /// </summary>
    public class LicenceCheck : IDisposable
    {
        /// <summary>
        /// Exit code of the licence program, -1 when it could not be run. 0: the licence covers
        /// this version; 3: support is valid but does not cover this version; else refused.
        /// </summary>
        public int MCBRIDGELicenceCheckExitCode { get; private set; }
        public bool MCSupportvalid { get; private set; }
        public bool SupportVersionsMatches { get; private set; }
        public bool MCOldLicenceDetected { get; private set; }
        /// <summary>
        /// Last-write date of the kept licence, empty when there is none
        /// </summary>
        public string MCInstalledDate { get; private set; }

        public LicenceCheck(string productVersion, bool option, string appDirectory,
            string dataDirectory, Logger logger, string newLicence)
        {
            logger.Info("Option = [{0}]", option);
            string licenceFile = Path.Combine(dataDirectory, "Licence.lic");
            MCOldLicenceDetected = File.Exists(licenceFile);
            MCInstalledDate = MCOldLicenceDetected
                ? File.GetLastWriteTime(licenceFile).ToLongDateString() : string.Empty;

            string licence = newLicence;
            if (string.IsNullOrEmpty(licence) && MCOldLicenceDetected)
            {
                licence = File.ReadAllText(licenceFile);
            }

            MCBRIDGELicenceCheckExitCode = WindowsProgram.Run(logger,
                Path.Combine(appDirectory, "MCLicence.exe"),
                string.Format("\"{0}\" \"{1}\"", productVersion, licence));
            SupportVersionsMatches = MCBRIDGELicenceCheckExitCode == 0;
            MCSupportvalid = SupportVersionsMatches || MCBRIDGELicenceCheckExitCode == 3;
        }

        public void Dispose()
        {
        }
    }
}
