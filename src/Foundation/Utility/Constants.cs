/*
 * Keys of the rows the service reads from Settings. Each constant's value is its own identifier;
 * for example, XPos is the string "XPos". Renaming a constant therefore changes the key looked up
 * and leaves rows stored under the old name unread.
 */
namespace DorvoZo.Foundation.Utility
{
    /// <summary>
    /// Keys of the Settings table
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// SettingService.GetSetting treats a missing or empty value under any of these keys as
        /// absent and returns the caller's default.
        /// </summary>
        public const string ZPLFolderPath = nameof(ZPLFolderPath);
        public const string XPos = nameof(XPos);
        public const string YPos = nameof(YPos);
        public const string PrintUsingTCP = nameof(PrintUsingTCP);
        public const string UseSFTP = nameof(UseSFTP);
        public const string UseWeb = nameof(UseWeb);
        public const string WebDownloader = nameof(WebDownloader);
        public const string FTPUserName = nameof(FTPUserName);
        public const string FTPPassword = nameof(FTPPassword);
        public const string FTPAddress = nameof(FTPAddress);
        public const string FTPPort = nameof(FTPPort);
        public const string FTPFolder = nameof(FTPFolder);
        public const string FTPDelete = nameof(FTPDelete);
        public const string UseRemoteFile = nameof(UseRemoteFile);
        public const string ArchiveAfter = nameof(ArchiveAfter);
        public const string ScalingDpi = nameof(ScalingDpi);
        public const string PrintNonZPL = nameof(PrintNonZPL);
        public const string PrintDelay = nameof(PrintDelay);
        public const string DefaultPrinter = nameof(DefaultPrinter);
        public const string PollingDelay = nameof(PollingDelay);
    }
}
