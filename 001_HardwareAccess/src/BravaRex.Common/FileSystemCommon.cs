namespace BravaRex.Common
{
    using System;
    using System.IO;

    public static class FileSystemCommon
    {
        /// <summary>
        /// The folder where the service keeps its persistent files; created on first use.
        /// </summary>
        public static string XtuDataDirectory
        {
            get
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaRex");
                Directory.CreateDirectory(directory);
                return directory;
            }
        }
    }
}
