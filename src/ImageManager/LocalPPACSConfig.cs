using System;
using System.IO;
using XMLConfigLibrary;

namespace BELROREL.DICOMSDK.ImageManager
{
    /// <summary>
    /// The settings of the local PPACS archive, from LocalPPACS.xml in the program's folder.
    /// </summary>
    public class LocalPPACSConfig
    {
        private static LocalPPACSConfig _localPPACSConfig;

        public static LocalPPACSConfig Instance => _localPPACSConfig ?? (_localPPACSConfig = new LocalPPACSConfig());

        /// <summary>
        /// The archive's bus and find port on 127.0.0.1.
        /// </summary>
        public int TCPPort { get; private set; }

        /// <summary>
        /// The full path of the archive's index, an SQLite file.
        /// </summary>
        public string Database { get; private set; }

        /// <summary>
        /// The full path of the folder where the archive keeps files.
        /// </summary>
        public string CacheFolder { get; private set; }

        /// <summary>
        /// Relative paths in the file resolve against the working directory.
        /// </summary>
        public void LoadConfig()
        {
            var config = new XMLConfig(Path.Combine(AppContext.BaseDirectory, "LocalPPACS.xml"));
            TCPPort = int.Parse(config.GetValue("TCPPort"));
            Database = Path.GetFullPath(config.GetValue("Database"));
            CacheFolder = Path.GetFullPath(config.GetValue("CacheFolder"));
        }
    }
}
