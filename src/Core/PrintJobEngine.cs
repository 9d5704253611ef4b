/*
 * Runs a background loop that periodically pulls label and document files into a local folder and
 * sends each one to a printer. Start creates the data context and services, loads settings and
 * starts a one-second timer. Each tick lowers a countdown, and the tick that finds it at zero runs
 * a cycle: reload settings, optionally fetch files over FTP/SFTP or as a web ZIP, list the folder,
 * print each file through PrintFileAsync, then archive or delete the files still listed. The
 * _processing flag, the countdown and _filesToProcess are shared between ticks and the per-file
 * steps. Dispose stops the timer before disposing the data context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using DorvoZo.Foundation;
using DorvoZo.Foundation.Data;
using DorvoZo.Foundation.Utility;

namespace DorvoZo.Core
{
    /// <summary>
    /// Main print job engine that handles polling, downloading, and printing
    /// </summary>
    public class PrintJobEngine : IDisposable
    {
        /// <summary>
        /// Ticks every second; the real polling period comes from _countDown, not from this
        /// interval.
        /// </summary>
        private Timer _pollingTimer;
        /// <summary>
        /// Created in Start and shared by every service, including the ZPLDataService built per
        /// file; disposed in Dispose.
        /// </summary>
        private ZPLDataContext _dataContext;
        private SettingService _settingService;
        private ZPLDataService _zplDataService;
        private ExceptionLogService _exceptionLogService;
        private FileLogService _fileLogService;
        private string _connectionString;

        // Configuration
        private string ZPLPath = "";
        /// <summary>
        /// Passed to PrintController as strings; when both are exactly "0", no field-origin rewrite
        /// is applied to the ZPL.
        /// </summary>
        private string XPos = "";
        private string YPos = "";
        private bool PrintUsingTCP;
        private bool UseSFTP = false;
        private bool UseWeb = false;
        private bool UseRemote = false;
        private bool DeleteAfterDownload = false;
        private bool ArchiveAfter = false;
        /// <summary>
        /// Chooses ZPL scaling in PrintFileAsync: 1 scales by 1.5, 2 by 3, and any other value
        /// leaves the data unchanged.
        /// </summary>
        private int DpiSetting = 0;
        private string WebDownloader = "";
        private string FtpUserName = "";
        private string FtpPassword = "";
        private string FtpAddress = "";
        private string FtpPort = "";
        private string RemoteFtpFolder = "";
        private string _archivePath = "";
        private bool PrintNonZPL = true;
        /// <summary>
        /// Seconds to wait before each file is sent; multiplied by 1000 for Task.Delay.
        /// </summary>
        private int DelayPrint = 1;
        /// <summary>
        /// Number of one-second ticks between cycles; a setting replaces it only when it parses as
        /// a positive integer.
        /// </summary>
        private int PollingIntervalSeconds = 60;
        private string DefaultPrinter = "";

        /// <summary>
        /// True while a cycle runs, so ticks that arrive meanwhile return at once; cleared in
        /// OnTimerElapsed's finally block.
        /// </summary>
        private bool _processing = false;
        private bool _disposed = false;
        /// <summary>
        /// Ticks left before the next cycle; reset to PollingIntervalSeconds in Start and at the
        /// start of each cycle.
        /// </summary>
        private int _countDown = 60;
        /// <summary>
        /// Paths found in the current cycle. PrintFileAsync removes the files it could not print,
        /// and whatever remains is passed to CleanupProcessedFiles.
        /// </summary>
        private List<string> _filesToProcess;

        /// <summary>
        /// Only stores the connection string; the data context and services are created later in
        /// Start.
        /// </summary>
        public PrintJobEngine(string connectionString)
        {
            _connectionString = connectionString;
            _filesToProcess = new List<string>();
            _fileLogService = FileLogService.Instance;
        }

        /// <summary>
        /// Start the print job engine
        /// </summary>
        public void Start()
        {
            _fileLogService.Info("PrintJobEngine starting...", "Start", "PrintJobEngine");

            _dataContext = new ZPLDataContext(_connectionString);
            _settingService = new SettingService(_dataContext);
            _zplDataService = new ZPLDataService(_dataContext);
            _exceptionLogService = new ExceptionLogService(_dataContext);
            // The archive folder comes from AppPaths rather than from the settings table.
            _archivePath = AppPaths.ArchiveDirectory;

            // Settings load before the countdown is set, so the first wait uses the configured
            // interval: with a polling delay of 30, ticks 1 to 30 count down and tick 31 runs the
            // first cycle.
            LoadSettings();

            _countDown = PollingIntervalSeconds;

            // AutoReset keeps the tick repeating; Elapsed runs on a thread-pool thread, so a tick
            // can fire while an earlier async cycle is still awaiting.
            _pollingTimer = new Timer(1000); // 1 second interval
            _pollingTimer.Elapsed += OnTimerElapsed;
            _pollingTimer.AutoReset = true;
            _pollingTimer.Start();

            _fileLogService.Info("PrintJobEngine started successfully", "Start", "PrintJobEngine");
        }

        /// <summary>
        /// Stop the print job engine
        /// </summary>
        public void Stop()
        {
            _fileLogService.Info("PrintJobEngine stopping...", "Stop", "PrintJobEngine");

            // The null check lets Stop run twice, or before Start, without error; the handler is
            // detached before the timer is disposed.
            if (_pollingTimer != null)
            {
                _pollingTimer.Stop();
                _pollingTimer.Elapsed -= OnTimerElapsed;
                _pollingTimer.Dispose();
                _pollingTimer = null;
            }

            _fileLogService.Info("PrintJobEngine stopped", "Stop", "PrintJobEngine");
        }

        /// <summary>
        /// Load settings from database
        /// </summary>
        private void LoadSettings()
        {
            // A parse failure is logged and ends loading at that line: settings already read keep
            // their new values, and the rest keep their previous ones.
            try
            {
                _fileLogService.Debug("Loading settings from database...", "LoadSettings", "PrintJobEngine");

                ZPLPath = _settingService.GetSetting(Constants.ZPLFolderPath, "");
                XPos = _settingService.GetSetting(Constants.XPos, "0");
                YPos = _settingService.GetSetting(Constants.YPos, "0");
                PrintUsingTCP = bool.Parse(_settingService.GetSetting(Constants.PrintUsingTCP, "true"));
                UseSFTP = bool.Parse(_settingService.GetSetting(Constants.UseSFTP, "false"));
                UseWeb = bool.Parse(_settingService.GetSetting(Constants.UseWeb, "false"));
                WebDownloader = _settingService.GetSetting(Constants.WebDownloader, "");
                FtpUserName = _settingService.GetSetting(Constants.FTPUserName, "");
                FtpPassword = _settingService.GetSetting(Constants.FTPPassword, "");
                FtpAddress = _settingService.GetSetting(Constants.FTPAddress, "");
                FtpPort = _settingService.GetSetting(Constants.FTPPort, "");
                RemoteFtpFolder = _settingService.GetSetting(Constants.FTPFolder, "");
                DeleteAfterDownload = bool.Parse(_settingService.GetSetting(Constants.FTPDelete, "false"));
                UseRemote = bool.Parse(_settingService.GetSetting(Constants.UseRemoteFile, "false"));
                ArchiveAfter = bool.Parse(_settingService.GetSetting(Constants.ArchiveAfter, "false"));
                DpiSetting = int.Parse(_settingService.GetSetting(Constants.ScalingDpi, "0"));
                PrintNonZPL = bool.Parse(_settingService.GetSetting(Constants.PrintNonZPL, "false"));
                PrintUsingTCP = bool.Parse(_settingService.GetSetting(Constants.PrintUsingTCP, "false"));
                DelayPrint = int.Parse(_settingService.GetSetting(Constants.PrintDelay, "1"));
                DefaultPrinter = _settingService.GetSetting(Constants.DefaultPrinter, "");

                // Zero, negative or non-numeric polling delays leave the previous interval in
                // place, so the countdown is never reset to a non-positive value.
                if (int.TryParse(_settingService.GetSetting(Constants.PollingDelay, "60"), out int pollDelay) && pollDelay > 0)
                {
                    PollingIntervalSeconds = pollDelay;
                }

                _fileLogService.Debug($"Settings loaded - UseRemote:{UseRemote}, UseWeb:{UseWeb}, PrintUsingTCP:{PrintUsingTCP}, Polling:{PollingIntervalSeconds}s", "LoadSettings", "PrintJobEngine");
            }
            catch (Exception ex)
            {
                _fileLogService.Error(ex, "LoadSettings", "PrintJobEngine");
            }
        }

        /// <summary>
        /// Timer tick event - main polling loop
        /// </summary>
        private async void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks that arrive during a running cycle are dropped and do not lower the countdown.
            if (_processing)
                return;

            try
            {
                // Each tick uses up one unit of the countdown; only the tick that finds it at zero
                // starts a cycle.
                if (_countDown > 0)
                {
                    _countDown--;
                    return;
                }

                _processing = true;
                // Settings are read again every cycle, so changes in the database take effect
                // without a restart; the countdown is reset after the reload, so a changed
                // interval applies to the next wait.
                LoadSettings(); // Refresh settings from DB
                _countDown = PollingIntervalSeconds;

                _fileLogService.Info("Polling cycle started", "OnTimerElapsed", "PrintJobEngine");
                _fileLogService.Debug($"Mode: UseRemote={UseRemote}, UseWeb={UseWeb}, UseSFTP={UseSFTP}", "OnTimerElapsed", "PrintJobEngine");

                // Handle downloads
                if (UseRemote)
                {
                    string remoteUri = $"ftp://{FtpAddress}{(string.IsNullOrEmpty(FtpPort) ? "" : ":" + FtpPort)}/{RemoteFtpFolder}";
                    _fileLogService.Info($"Downloading files from remote: {(UseSFTP ? "SFTP" : "FTP")}", "OnTimerElapsed", "PrintJobEngine");

                    if (!UseSFTP)
                    {
                        FTP.DownloadFtpDirectory(remoteUri, ZPLPath, FtpUserName, FtpPassword, DeleteAfterDownload);
                    }
                    else
                    {
                        // SFTP uses port 22 when no port is set; a non-numeric port throws here,
                        // and the outer catch ends the cycle.
                        FTP.SFTPDownload(FtpAddress, RemoteFtpFolder, string.IsNullOrEmpty(FtpPort) ? 22 : int.Parse(FtpPort), ZPLPath, FtpUserName, FtpPassword, DeleteAfterDownload);
                    }

                    _fileLogService.Info("Remote download completed", "OnTimerElapsed", "PrintJobEngine");
                }
                // This step does not depend on UseRemote. When both are on, the web step runs
                // second and empties ZPLPath before extracting, so only the extracted files
                // remain.
                if (UseWeb)
                {
                    await DownloadFromWeb();
                }

                // Get files to process
                if (string.IsNullOrEmpty(ZPLPath) || !Directory.Exists(ZPLPath))
                {
                    _fileLogService.Debug($"ZPL path does not exist or is empty: '{ZPLPath}'", "OnTimerElapsed", "PrintJobEngine");
                    return;
                }

                if (PrintNonZPL)
                {
                    _filesToProcess = Directory.GetFiles(ZPLPath).ToList();
                }
                else
                {
                    // Keeps only files whose extension ends in zpl, in any letter case, such as
                    // a.zpl or a.ZPL; a file with no extension gives an empty string and is
                    // dropped.
                    _filesToProcess = Directory.GetFiles(ZPLPath)
                        .Where(c => Path.GetExtension(c).EndsWith("zpl", StringComparison.CurrentCultureIgnoreCase))
                        .ToList();
                }

                _fileLogService.Info($"Found {_filesToProcess.Count} files to process in {ZPLPath}", "OnTimerElapsed", "PrintJobEngine");

                // Process files
                await ProcessFilesAsync();

                // Cleanup processed files
                CleanupProcessedFiles(_filesToProcess);
                // Files removed from the list during printing, because of an unknown printer or a
                // failed print, skip cleanup and stay in the folder for the next cycle; a new list
                // is then assigned for the next cycle.
                _filesToProcess = new List<string>();

                _fileLogService.Info("Polling cycle completed", "OnTimerElapsed", "PrintJobEngine");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed because this is an async void handler; an
                // exception escaping it would be raised on the thread pool and would not reach a
                // caller.
                _fileLogService.Error(ex, "OnTimerElapsed", "PrintJobEngine");
            }
            finally
            {
                _processing = false;
            }
        }

        /// <summary>
        /// Download from web server
        /// </summary>
        private async Task DownloadFromWeb()
        {
            try
            {
                // The ZIP is always saved under the same name, so each download replaces the
                // previous one.
                string downloadDir = AppPaths.DownloadDirectory;
                string downloadPath = Path.Combine(downloadDir, "ZPLFiles.zip");

                _fileLogService.Info("Starting web download", "DownloadFromWeb", "PrintJobEngine");
                _fileLogService.Debug($"Web URL: {WebDownloader}", "DownloadFromWeb", "PrintJobEngine");

                if (!Directory.Exists(downloadDir))
                    Directory.CreateDirectory(downloadDir);

                string downloadUrl = WebDownloader;
                // The filter is added only when the DefaultPrinter setting is non-empty, but the
                // name comes from the database printer flagged IsDefault, not from the setting
                // itself; a default printer named P1 gives WebDownloader?pn=P1.
                if (!string.IsNullOrEmpty(DefaultPrinter))
                {
                    var printer = _zplDataService.GetPrinters().FirstOrDefault(p => p.IsDefault);
                    if (printer != null)
                    {
                        downloadUrl = $"{WebDownloader}?pn={printer.Name}";
                        _fileLogService.Debug($"Using default printer filter: {printer.Name}", "DownloadFromWeb", "PrintJobEngine");
                    }
                }

                // Any HTTP or network error jumps to the catch below, and ZPLPath is left
                // untouched.
                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(new Uri(downloadUrl), downloadPath);
                }
                var fileInfo = new FileInfo(downloadPath);
                // An empty response means there is nothing new: the ZIP is removed and the
                // existing files in ZPLPath are kept.
                if (fileInfo.Length == 0)
                {
                    _fileLogService.Warning("Downloaded file is empty, skipping extraction", "DownloadFromWeb", "PrintJobEngine");
                    File.Delete(downloadPath);
                    return;
                }

                // Delete existing files if directory exists
                if (!Directory.Exists(ZPLPath))
                    Directory.CreateDirectory(ZPLPath);
                else
                {
                    // Clearing the folder first stops ExtractToDirectory from throwing on file
                    // names that already exist.
                    foreach (var f in Directory.GetFiles(ZPLPath))
                        File.Delete(f);
                }

                // Extract ZIP
                _fileLogService.Info($"Extracting downloaded ZIP file ({fileInfo.Length} bytes)", "DownloadFromWeb", "PrintJobEngine");
                ZipFile.ExtractToDirectory(downloadPath, ZPLPath);
                _fileLogService.Info("ZIP extraction completed", "DownloadFromWeb", "PrintJobEngine");

                // Delete ZIP after extraction
                File.Delete(downloadPath);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the cycle then goes on to print whatever is in
                // ZPLPath.
                _fileLogService.Error(ex, "DownloadFromWeb", "PrintJobEngine");
            }
        }

        /// <summary>
        /// Process all files for printing
        /// </summary>
        private async Task ProcessFilesAsync()
        {
            if (_filesToProcess.Count > 0)
            {
                _fileLogService.Info($"Starting to process {_filesToProcess.Count} files", "ProcessFilesAsync", "PrintJobEngine");
            }
            else
            {
                _fileLogService.Debug("No files to process", "ProcessFilesAsync", "PrintJobEngine");
                return;
            }

            // Runs from the end because PrintFileAsync may remove the current entry; going
            // backwards keeps the indexes of the entries not yet visited valid. With three files
            // and no removals, the order is index 2, 1, 0, logged as 1 of 3, 2 of 3, 3 of 3.
            for (int i = _filesToProcess.Count - 1; i >= 0; i--)
            {
                _fileLogService.Debug($"Processing file {_filesToProcess.Count - i} of {_filesToProcess.Count}: {Path.GetFileName(_filesToProcess[i])}", "ProcessFilesAsync", "PrintJobEngine");
                // Files print one after another, and each one waits its own DelayPrint first.
                await PrintFileAsync(_filesToProcess[i]);
            }

            // This count leaves out the files removed during printing.
            _fileLogService.Info($"Finished processing {_filesToProcess.Count} files", "ProcessFilesAsync", "PrintJobEngine");
        }

        /// <summary>
        /// Print a single file
        /// </summary>
        private async Task PrintFileAsync(string fileFullName)
        {
            // Create separate data service for this operation
            var dataService = new ZPLDataService(_dataContext);
            string fileName = Path.GetFileName(fileFullName);
            // The printer name is the text before the first underscore: PR1_000123.zpl gives PR1.
            // A name with no underscore yields the whole file name, extension included.
            string printerName = fileName.Split('_').FirstOrDefault();

            _fileLogService.Debug($"PrintFileAsync called for: {fileName}", "PrintFileAsync", "PrintJobEngine");
            _fileLogService.Debug($"Extracted printer name: {printerName}", "PrintFileAsync", "PrintJobEngine");

            try
            {
                // Split always returns at least one element, so only a name that starts with '_'
                // reaches here; the file stays in the list and is removed by cleanup.
                if (string.IsNullOrEmpty(printerName))
                {
                    _fileLogService.Error("Invalid file name, file name must be in the format PRINTERNAME_UNIQUEID.zpl", "PrintFileAsync", "PrintJobEngine", null);
                    return;
                }

                var printer = dataService.GetPrinter(printerName);
                // Removing the entry keeps the file out of cleanup, so it stays in ZPLPath and is
                // tried again next cycle, for example once the printer has been added.
                if (printer == null)
                {
                    _fileLogService.Warning($"Printer '{printerName}' not found in database, skipping file: {fileName}", "PrintFileAsync", "PrintJobEngine");
                    _filesToProcess.Remove(fileFullName);
                    return;
                }

                _fileLogService.Debug($"Found printer: {printer.Name} at {printer.Address}:{printer.Port}", "PrintFileAsync", "PrintJobEngine");
                _fileLogService.Debug($"Waiting {DelayPrint} seconds before printing...", "PrintFileAsync", "PrintJobEngine");
                // A delay of 0 means no wait; ten files with a delay of 2 add at least 20 seconds
                // to the cycle.
                await Task.Delay(DelayPrint * 1000);

                // Only the extension decides the path: names ending in zpl are sent as text, and
                // everything else goes to one of the document printers below.
                if (Path.GetExtension(fileFullName).EndsWith("zpl", StringComparison.OrdinalIgnoreCase))
                {
                    _fileLogService.Info($"Printing ZPL file: {fileName} to printer: {printer.Name}", "PrintFileAsync", "PrintJobEngine");

                    // The read runs on the thread pool; StreamReader decodes as UTF-8 unless a
                    // byte-order mark indicates another encoding.
                    string zplData = await Task.Run(() =>
                    {
                        using (var stream = File.OpenRead(fileFullName))
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    });

                    _fileLogService.Debug($"ZPL data loaded: {zplData.Length} characters", "PrintFileAsync", "PrintJobEngine");

                    // Apply DPI scaling if needed
                    switch (DpiSetting)
                    {
                        case 1: // 300 DPI
                            zplData = ZPLUtilities.ScaleZPL(zplData, 1.5f);
                            _fileLogService.Debug("Applied 300 DPI scaling", "PrintFileAsync", "PrintJobEngine");
                            break;
                        case 2: // 600 DPI
                            zplData = ZPLUtilities.ScaleZPL(zplData, 3f);
                            _fileLogService.Debug("Applied 600 DPI scaling", "PrintFileAsync", "PrintJobEngine");
                            break;
                    }

                    // Print ZPL
                    await Task.Run(() =>
                    {
                        // A null address becomes empty, so the prefix checks cannot throw.
                        string address = printer.Address ?? string.Empty;
                        bool isUsbOrLocal = address.StartsWith("usb", StringComparison.OrdinalIgnoreCase) ||
                                            address.StartsWith("local:", StringComparison.OrdinalIgnoreCase);

                        // A usb or local: address goes to SendZplUSB, with PrinterType as the
                        // printer name, only when the printer is flagged IsZpl; otherwise the
                        // address is used as a network target.
                        if (printer.IsZpl && isUsbOrLocal)
                        {
                            _fileLogService.Debug($"Sending via USB to: {printer.PrinterType}", "PrintFileAsync", "PrintJobEngine");
                            PrintController.SendZplUSB(printer.PrinterType, zplData, XPos, YPos);
                        }
                        else if (PrintUsingTCP)
                        {
                            _fileLogService.Debug($"Sending via raw TCP to: {printer.Address}:{printer.Port}", "PrintFileAsync", "PrintJobEngine");
                            // PrintUsingTCP chooses the plain socket path; when it is false, the
                            // SDK connection path below is used.
                            PrintController.SendZplOverRaw(printer.Address, zplData, printer.Port, XPos, YPos);
                        }
                        else
                        {
                            _fileLogService.Debug($"Sending via Zebra SDK TCP to: {printer.Address}:{printer.Port}", "PrintFileAsync", "PrintJobEngine");
                            PrintController.SendZplOverTcp(printer.Address, zplData, printer.Port, XPos, YPos);
                        }
                    });

                    // Reached only if the send did not throw; the file is then left for
                    // CleanupProcessedFiles.
                    _fileLogService.Info($"Successfully printed ZPL file: {fileName}", "PrintFileAsync", "PrintJobEngine");
                }
                else
                {
                    // Turns ".PDF" into "pdf"; a file with no extension gives an empty string and
                    // falls through to the TIFF branch.
                    string extension = (Path.GetExtension(fileFullName) ?? string.Empty).TrimStart('.').ToLowerInvariant();

                    // Passed to the document printers so they can archive or delete the file
                    // themselves; copying before deleting means a failed copy leaves the source
                    // file in place.
                    Action archiveOrDelete = () =>
                    {
                        if (ArchiveAfter)
                        {
                            File.Copy(fileFullName, Path.Combine(_archivePath, fileName), true);
                            File.Delete(fileFullName);
                        }
                        else
                        {
                            File.Delete(fileFullName);
                        }
                    };

                    if (extension == "pdf")
                    {
                        _fileLogService.Info($"Printing PDF file: {fileName} to printer: {printer.Name}", "PrintFileAsync", "PrintJobEngine");
                        await Task.Run(() =>
                        {
                            var pdfPrinter = new PdfPrinter();
                            pdfPrinter.PrintPdfDocument(fileFullName, printer.PrinterType, archiveOrDelete);
                        });
                        _fileLogService.Info($"Successfully printed PDF file: {fileName}", "PrintFileAsync", "PrintJobEngine");
                    }
                    else if (extension == "png" || extension == "jpg" || extension == "jpeg")
                    {
                        _fileLogService.Info($"Printing image file: {fileName} to printer: {printer.Name}", "PrintFileAsync", "PrintJobEngine");
                        await Task.Run(() =>
                        {
                            var imagePrinter = new ImagePrinter();
                            imagePrinter.PrintImageDocument(fileFullName, printer.PrinterType, archiveOrDelete);
                        });
                        _fileLogService.Info($"Successfully printed image file: {fileName}", "PrintFileAsync", "PrintJobEngine");
                    }
                    else
                    {
                        // Every extension other than pdf, png, jpg and jpeg is handled as TIFF,
                        // including any other file listed when PrintNonZPL is on.
                        _fileLogService.Info($"Printing TIFF file: {fileName} to printer: {printer.Name}", "PrintFileAsync", "PrintJobEngine");
                        await Task.Run(() =>
                        {
                            var tiffPrinter = new TiffPrinter();
                            tiffPrinter.PrintTiffDocument(fileFullName, printer.PrinterType, archiveOrDelete);
                        });
                        _fileLogService.Info($"Successfully printed TIFF file: {fileName}", "PrintFileAsync", "PrintJobEngine");
                    }
                }
            }
            catch (Exception ex)
            {
                // Removing the failed file keeps it out of cleanup, so it is tried again next
                // cycle.
                _fileLogService.Error(ex, "PrintFileAsync", "PrintJobEngine");
                _filesToProcess.Remove(fileFullName);
            }
        }

        /// <summary>
        /// Cleanup processed files with retry logic
        /// Uses archive path if archiving enabled, otherwise deletes directly
        /// </summary>
        private void CleanupProcessedFiles(IEnumerable<string> files)
        {
            // Copies the sequence, so the loop does not depend on later changes to the caller's
            // list.
            var fileList = files.ToList();
            _fileLogService.Debug($"CleanupProcessedFiles called with {fileList.Count} files, ArchiveAfter={ArchiveAfter}", "CleanupProcessedFiles", "PrintJobEngine");

            foreach (var file in fileList)
            {
                CleanupFileWithRetry(file);
            }
        }

        /// <summary>
        /// Delete or archive file with retry logic for transient IO errors
        /// </summary>
        private void CleanupFileWithRetry(string filePath, int maxRetries = 3, int delayMs = 500)
        {
            string fileName = Path.GetFileName(filePath);

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // A file already moved or deleted, for example by a document printer's
                    // archiveOrDelete callback, is skipped.
                    if (!File.Exists(filePath))
                    {
                        return;
                    }

                    if (ArchiveAfter)
                    {
                        string destinationPath = Path.Combine(_archivePath, fileName);
                        // Overwrite is on, so an archived file with the same name is replaced; the
                        // source is deleted only after the copy succeeds.
                        File.Copy(filePath, destinationPath, true);
                        File.Delete(filePath);
                        _fileLogService.Info($"Archived and deleted file: {fileName}", "CleanupFileWithRetry", "PrintJobEngine");
                    }
                    else
                    {
                        File.Delete(filePath);
                        _fileLogService.Info($"Deleted file: {fileName}", "CleanupFileWithRetry", "PrintJobEngine");
                    }
                    return;
                }
                catch (IOException ioEx) when (attempt < maxRetries)
                {
                    // The filter retries only IO errors before the last attempt: with 3 attempts
                    // and 500 ms, attempts 1 and 2 each wait, and an IOException on attempt 3 goes
                    // to the next clause.
                    _fileLogService.Warning($"IO error on attempt {attempt}/{maxRetries} for file '{fileName}': {ioEx.Message} - Retrying in {delayMs}ms", "CleanupFileWithRetry", "PrintJobEngine");
                    // Sleeps on the calling timer thread, so with the defaults one locked file can
                    // hold the cycle for about a second.
                    System.Threading.Thread.Sleep(delayMs);
                }
                catch (IOException ioEx)
                {
                    // This is the final attempt, so the loop ends here and the file stays in
                    // place.
                    _fileLogService.Error($"IO error cleaning up file '{filePath}' after {maxRetries} attempts: {ioEx.Message}", "CleanupFileWithRetry", "PrintJobEngine", ioEx);
                }
                catch (UnauthorizedAccessException authEx)
                {
                    _fileLogService.Error($"Access denied cleaning up file '{filePath}': {authEx.Message}", "CleanupFileWithRetry", "PrintJobEngine", authEx);
                    break; // Don't retry for access issues
                }
                catch (Exception ex)
                {
                    _fileLogService.Error(ex, "CleanupFileWithRetry", "PrintJobEngine");
                    break; // Don't retry for unexpected errors
                }
            }
        }

        /// <summary>
        /// The _disposed flag turns repeated calls into no-ops; the timer is stopped before the
        /// data context is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Stop();
            _dataContext?.Dispose();
        }
    }
}
