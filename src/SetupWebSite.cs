using System;
using System.IO;

using NLog;

namespace PELSATOR
{
    /// <summary>
    /// Creates the IIS site MCWebsite on port 80 for the Website folder of the application,
    /// replacing one left by an earlier run.
    /// </summary>
    public class SetupWebSite : IDisposable
    {
        public bool Success { get; private set; }

        public SetupWebSite(string appDirectory, string dataDirectory, bool isWin64bit, Logger logger)
        {
            logger.Info("DataDirectory = [{0}]", dataDirectory);
            string appcmd = WindowsProgram.Find(isWin64bit, "inetsrv", "appcmd.exe");

            WindowsProgram.Run(logger, appcmd, "delete site \"MCWebsite\"");
            int exitCode = WindowsProgram.Run(logger, appcmd, string.Format(
                "add site /name:MCWebsite /physicalPath:\"{0}\" /bindings:http/*:80:",
                Path.Combine(appDirectory, "Website")));
            Success = exitCode == 0;
        }

        public void Dispose()
        {
        }
    }
}
