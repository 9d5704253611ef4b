/*
 * Tests remote job sources: FTP and SFTP folders under /home/dorvozo, and a web address that
 * serves a zip. Each test sets up a PrinterListener and configures the source and raw TCP printing
 * through settings. It then starts the engine, checks the labels that arrive, and checks what is
 * left at the source.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DorvoZo.Tests
{
    /// <summary>
    /// Against the FTP server and the sshd that tests/run starts, serving /home/dorvozo
    /// </summary>
    public class RemoteJobTests
    {
        /// <summary>
        /// Registers REMOTE on the listener and turns on TCP printing and the remote source, on
        /// port 2121 for FTP or 2222 for SFTP. It also writes REMOTE_1.zpl and REMOTE_2.zpl, each
        /// with its own name as the label text.
        /// </summary>
        private static Engine Remote(Engine engine, PrinterListener printer, string folder, string port)
        {
            engine.AddPrinter("REMOTE", "127.0.0.1", printer.Port);
            engine.Set("PrintUsingTCP", "true");
            engine.Set("UseRemoteFile", "true");
            engine.Set("FTPAddress", "127.0.0.1");
            engine.Set("FTPPort", port);
            engine.Set("FTPFolder", folder);
            engine.Set("FTPUserName", "dorvozo");
            engine.Set("FTPPassword", "dorvozo");
            foreach (var name in new[] { "REMOTE_1.zpl", "REMOTE_2.zpl" })
                File.WriteAllText(Path.Combine("/home/dorvozo", folder, name), "^XA^FD" + name + "^FS^XZ");
            return engine;
        }

        [Fact]
        public void FetchesFromFtpAndGoesOnAfterAWrongPassword()
        {
            using (var printer = new PrinterListener())
            using (var engine = Remote(new Engine(), printer, "ftp", "2121"))
            {
                // The wrong password comes first: the engine must log the server's 530 refusal and
                // keep polling, so that correcting the setting while it runs gets both jobs
                // printed.
                engine.Set("FTPPassword", "wrong");
                // A subfolder puts a folder line into the listing, and that line must be skipped
                // rather than downloaded.
                Directory.CreateDirectory("/home/dorvozo/ftp/done");
                engine.Start();
                Engine.WaitFor(() => Engine.Log().Contains("The remote server returned an error: (530)"), "the refused login");

                engine.Set("FTPPassword", "dorvozo");
                Assert.Equal(new[] { "^XA^FDREMOTE_1.zpl^FS^XZ", "^XA^FDREMOTE_2.zpl^FS^XZ" }, printer.Labels(2));
                // FTPDelete is not set, so both remote files stay. GetFiles counts files only, not
                // the done folder.
                Assert.Equal(2, Directory.GetFiles("/home/dorvozo/ftp").Length);
            }
        }

        [Fact]
        public void FetchesFromSftpAndDeletesThere()
        {
            using (var printer = new PrinterListener())
            using (var engine = Remote(new Engine(), printer, "sftp", "2222"))
            {
                engine.Set("UseSFTP", "true");
                engine.Set("FTPDelete", "true");
                engine.Start();

                Assert.Equal(new[] { "^XA^FDREMOTE_1.zpl^FS^XZ", "^XA^FDREMOTE_2.zpl^FS^XZ" }, printer.Labels(2));
                // With FTPDelete set, the SFTP folder is empty once both jobs are fetched.
                Assert.Empty(Directory.GetFiles("/home/dorvozo/sftp"));
            }
        }

        [Fact]
        public void UnpacksAWebZipInPlaceOfTheJobFolder()
        {
            // Binds port 0 to learn a free port, then releases it so that HttpListener, whose
            // prefix must name a port, can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/jobs.zip";
            listener.Stop();
            var queries = new List<string>();
            using (var web = new HttpListener { Prefixes = { url.Replace("jobs.zip", "") } })
            using (var printer = new PrinterListener())
            using (var engine = new Engine())
            {
                web.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        var context = web.GetContext();
                        lock (queries)
                            queries.Add(context.Request.Url.Query);
                        // Only the first request gets a zip with WEB_1.zpl and WEB_2.zpl; every
                        // later request gets an empty body.
                        if (queries.Count == 1)
                            using (var zip = new ZipArchive(context.Response.OutputStream, ZipArchiveMode.Create))
                                foreach (var name in new[] { "WEB_1.zpl", "WEB_2.zpl" })
                                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                                        writer.Write("^XA^FD" + name + "^FS^XZ");
                        context.Response.Close();
                    }
                });
                engine.AddPrinter("WEB", "127.0.0.1", printer.Port, null, true, true);
                engine.Set("PrintUsingTCP", "true");
                engine.Set("UseWeb", "true");
                engine.Set("WebDownloader", url);
                engine.Set("DefaultPrinter", "WEB");
                // WEB_0.zpl is in the job folder before the first download, yet only two labels
                // ever arrive, so it is never printed.
                engine.Drop("WEB_0.zpl", "^XA^FDOld^FS^XZ");
                engine.Start();

                Assert.Equal(new[] { "^XA^FDWEB_1.zpl^FS^XZ", "^XA^FDWEB_2.zpl^FS^XZ" }, printer.Labels(2));
                Engine.WaitFor(() => queries.Count > 1, "a second poll");
                Engine.WaitFor(() => Engine.Log().Contains("Downloaded file is empty, skipping extraction"), "the empty download");
                // The first request carries ?pn=WEB, the name set here as both the printer and
                // DefaultPrinter.
                Assert.Equal("?pn=WEB", queries[0]);
                // Even after the second, empty download is logged and skipped, there are still
                // only two labels.
                Assert.Equal(2, printer.Received.Count);
            }
        }
    }
}
