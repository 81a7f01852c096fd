using System;

using NLog;

namespace PELSATOR
{
    /// <summary>
    /// Lets the local Users group modify the whole application folder.
    /// </summary>
    public class SetPermissions : IDisposable
    {
        public bool Success { get; private set; }

        public SetPermissions(string appDirectory, bool isWin64bit, Logger logger)
        {
            int exitCode = WindowsProgram.Run(logger, WindowsProgram.Find(isWin64bit, "icacls.exe"),
                string.Format("\"{0}\" /grant *S-1-5-32-545:(OI)(CI)M /T", appDirectory));
            Success = exitCode == 0;
        }

        public void Dispose()
        {
        }
    }
}
