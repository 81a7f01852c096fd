using NLog;

namespace PELSATOR
{
    /// <summary>
    /// The SIRouter service, for the program SIRouter.exe in the application folder.
    /// </summary>
    public class InstallSIRouter : WindowsService
    {
        public InstallSIRouter(Logger logger, string appDirectory, string dataDirectory,
            Config.ConfigTypes configType, Config.InstallationType installationType)
            : base("SIRouter", logger, appDirectory, dataDirectory, configType, installationType)
        {
        }
    }
}
