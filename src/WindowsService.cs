using System;
using System.IO;

using NLog;

namespace PELSATOR
{
    /// <summary>
    /// Installs and starts, or stops and deletes, one of the application's Windows services
    /// through the service manager.
    /// </summary>
    public abstract class WindowsService : IDisposable
    {
        /// <summary>
        /// sc's exit code when the service is already running
        /// </summary>
        private const int AlreadyRunning = 1056;

        public bool Success { get; private set; }

        protected WindowsService(string serviceName, Logger logger, string appDirectory,
            string dataDirectory, Config.ConfigTypes configType, Config.InstallationType installationType)
        {
            logger.Info("Service = [{0}], DataDirectory = [{1}], ConfigType = [{2}], {3}",
                serviceName, dataDirectory, configType, installationType);
            string sc = WindowsProgram.Find(false, "sc.exe");

            if (installationType == Config.InstallationType.Installation)
            {
                //If it's already there just start it
                if (WindowsProgram.Run(logger, sc, "query " + serviceName) != 0)
                {
                    string program = Path.Combine(appDirectory, serviceName + ".exe");
                    WindowsProgram.Run(logger, sc, string.Format(
                        "create {0} binPath= \"{1}\" start= auto", serviceName, program));
                }
                int exitCode = WindowsProgram.Run(logger, sc, "start " + serviceName);
                // A Unix process keeps only the low 8 bits of its exit code
                Success = exitCode == 0 || exitCode == AlreadyRunning ||
                    (Environment.OSVersion.Platform == PlatformID.Unix && exitCode == (AlreadyRunning & 0xFF));
            }
            else
            {
                WindowsProgram.Run(logger, sc, "stop " + serviceName);
                Success = WindowsProgram.Run(logger, sc, "delete " + serviceName) == 0;
            }
        }

        public void Dispose()
        {
        }
    }
}
