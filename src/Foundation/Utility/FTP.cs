/*
 * Copies the regular files of one remote folder into a local folder, over FTP through
 * FtpWebRequest or over SFTP through SSH.NET, and can delete each remote file after its copy is
 * written. The FTP path lists the folder first and keeps only the names whose listing lines match
 * FileLine. It then downloads each name with its own request under the same credentials. The SFTP
 * path lists, downloads and deletes on one connection. A failing request or connection throws out
 * of either method, so files already copied stay in localPath and the rest stay on the server.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace DorvoZo.Foundation.Utility
{
    /// <summary>
    /// Fetches job files from an FTP or SFTP folder into the job folder
    /// </summary>
    public static class FTP
    {
        private static FileLogService _log => FileLogService.Instance;

        // A file's line in a Unix ("-rw-r--r-- 1 owner group size Mon dd hh:mm name") or DOS ("mm-dd-yy hh:mmPM size name") listing; folders don't match
        private static readonly Regex FileLine = new Regex(@"^(?:-\S*(?:\s+\S+){7}|\d\S+\s+\S+\s+\d+)\s+(.+)$");

        public static void DownloadFtpDirectory(string remoteUri, string localPath, string userName, string password, bool deleteAfterDownload)
        {
            var credentials = new NetworkCredential(userName, password);
            // With a trailing slash, remoteUri + name is a path inside the folder whether or not
            // the setting ended with one.
            remoteUri = remoteUri.TrimEnd('/') + "/";

            var names = new List<string>();
            using (var response = Request(remoteUri, WebRequestMethods.Ftp.ListDirectoryDetails, credentials))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                // Reading stops at the first empty line as well as at the end of the stream.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    var file = FileLine.Match(line);
                    if (file.Success)
                        names.Add(Path.GetFileName(file.Groups[1].Value));
                }
            }

            Directory.CreateDirectory(localPath);
            foreach (string name in names)
            {
                // File.Create replaces a local file of the same name.
                using (var response = Request(remoteUri + name, WebRequestMethods.Ftp.DownloadFile, credentials))
                using (var file = File.Create(Path.Combine(localPath, name)))
                {
                    response.GetResponseStream().CopyTo(file);
                }
                _log.Debug($"Downloaded {remoteUri + name}", "DownloadFtpDirectory", "FTP");

                // The delete comes only after the local copy is closed, so a download that throws
                // leaves the remote file in place.
                if (deleteAfterDownload)
                    Request(remoteUri + name, WebRequestMethods.Ftp.DeleteFile, credentials).Close();
            }
        }

        private static FtpWebResponse Request(string uri, string method, NetworkCredential credentials)
        {
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = credentials;
            return (FtpWebResponse)request.GetResponse();
        }

        public static void SFTPDownload(string host, string remoteFolder, int port, string localPath, string userName, string password, bool deleteAfterDownload)
        {
            using (var client = new SftpClient(host, port, userName, password))
            {
                client.Connect();
                Directory.CreateDirectory(localPath);
                // An empty folder setting lists ".", the folder the session starts in.
                foreach (var remoteFile in client.ListDirectory(string.IsNullOrEmpty(remoteFolder) ? "." : remoteFolder))
                {
                    // Skips folders, including "." and "..", and any other entry that is not a
                    // regular file.
                    if (!remoteFile.IsRegularFile)
                        continue;

                    using (var file = File.Create(Path.Combine(localPath, remoteFile.Name)))
                    {
                        client.DownloadFile(remoteFile.FullName, file);
                    }
                    _log.Debug($"Downloaded sftp://{host}{remoteFile.FullName}", "SFTPDownload", "FTP");

                    if (deleteAfterDownload)
                        client.DeleteFile(remoteFile.FullName);
                }
            }
        }
    }
}
