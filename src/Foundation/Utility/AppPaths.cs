using System;
using System.IO;

namespace DorvoZo.Foundation.Utility
{
    /// <summary>
    /// Folders the service keeps beside the program
    /// </summary>
    public static class AppPaths
    {
        public static string ArchiveDirectory => Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Archive")).FullName;

        public static string DownloadDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Download");
    }
}
