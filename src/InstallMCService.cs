using NLog;

namespace PELSATOR
{
    /// <summary>
    /// The MCService service, for the program MCService.exe in the application folder.
    /// </summary>
    public class InstallMCService : WindowsService
    {
        public InstallMCService(Logger logger, string appDirectory, string dataDirectory,
            Config.ConfigTypes configType, Config.InstallationType installationType)
            : base("MCService", logger, appDirectory, dataDirectory, configType, installationType)
        {
        }
    }
}
