namespace PELSATOR
{
    public class Config
    {
        /// <summary>
        /// Role of the computer being installed
        /// </summary>
        public enum ConfigTypes { NoType, Standalone, Server }

        /// <summary>
        /// Whether a step installs or removes
        /// </summary>
        public enum InstallationType { Installation, UnInstall }
    }
}
