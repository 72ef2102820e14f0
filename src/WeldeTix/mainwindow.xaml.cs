/*
 * Runs a game patcher window. On construction it checks for a .NET 4.5+ registry entry, prepares a
 * hidden side web slider, and takes a named system mutex so that only one patcher goes on. It then
 * checks that it can write to its own folder, and relaunches itself elevated if it cannot. A
 * polling loop reads a maintenance flag from the server. While the flag reads "false", the loop
 * starts a BackgroundWorker that downloads a gzip-compressed list.txt, compares every listed file
 * with the local copy by size and write time, and downloads the files that differ. The worker
 * reports progress through ReportProgress, where the UserState number picks which controls update.
 * On completion the result code decides between restarting through updater.exe, enabling Start
 * (with an optional countdown autostart), or an error dialog followed by killing the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using System.Threading;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using WeldeTix;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Net.Http;
using Launcher;
using System.Windows.Interop;

namespace WeldeTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prefix of every download URL; DownloadFile appends the requested name plus ".gz" to it.
        /// </summary>
        const string SERVERURL = "https://game.example/Patch/";
        /// <summary>
        /// Compared with the "v N" line of list.txt; any different number, higher or lower, makes
        /// the worker download newLauncher.exe and finish with PATCH_RESTART.
        /// </summary>
        const int PATCHVERSION = 29;
        const string REGISTERURI = "https://game.example/register.php";
        const string DISCORDURI = "https://discord.gg/exampleinvite";
        const string YOUTUBEURI = "https://www.youtube.com/@examplegame";
        const string FACEBOOKURI = "https://www.facebook.com/examplegame";

        public static Window webboxHost;
        public static Window aibattHost;
        private string currentPath;

        /// <summary>
        /// Passed as the only command-line argument when CreateNeuzInstanceAsync starts
        /// caltenor.exe.
        /// </summary>
        public static string startUpSalt = "caltenor";

        string sliderUrl = "http://www.game.example/patcher.php";

        public static string configFileName = "Config\\Settings.ini";

        public static bool isUsingCustomNeuzIniFolder = false;
        public static string customNeuzIniFolderName = "Config\\";

        /// <summary>
        /// Name of a system-wide mutex, so a second launcher process using the same name waits on
        /// the one that already holds it.
        /// </summary>
        const string PATCHMUTEX = "b131c499-1725-4d2a-bdc6-927f01994638";
        WndMaintenance maintWindow;
        /// <summary>
        /// Incremented once for each pass of the inner loop in CheckMaintenanceStatus whose fetched
        /// text was not "false". Zero at the "false" branch means the very first answer was
        /// "false", which adds a 2 s delay before the slider is shown.
        /// </summary>
        public int MaintCheckCounter = 0;
        /// <summary>
        /// Set true for the duration of CheckMaintenanceStatus and reset in its finally block, so
        /// StartMaintenanceCheck finds it false again after each call.
        /// </summary>
        bool isCheckingMaintenance = false;

        Webbox sliderBox; // Seitlicher Slider
        WebBrowser sliderBrowser; // Internetbrowser im Slider

        /// <summary>
        /// Restarted at the beginning of every downloader_DoWork run; the speed shown in
        /// ProgressChanged divides BPs by its elapsed seconds.
        /// </summary>
        Stopwatch sw; // "Speedometer" - Berechnung der herunterlade Kilobyte pro Sekunde.
        /// <summary>
        /// Set when the maintenance poller starts the worker and cleared when a maintenance window
        /// opens, so the worker runs again once maintenance ends.
        /// </summary>
        bool hasWorkerStarted = false;

        /// <summary>
        /// Disables Start and runs the registry check. Nothing here is awaited, so the check (and
        /// any kill it triggers) finishes before the constructor continues.
        /// </summary>
        public async Task CheckStatusAsync()
        {
            buttStart.IsEnabled = false;
            CheckNetVersion();
        }
        /// <summary>
        /// Starts caltenor.exe from the launcher's folder after a 500 ms pause, then closes the
        /// window and kills the launcher process. Callers don't await it, but the kill ends the
        /// launcher once the game has been started.
        /// </summary>
        private async Task CreateNeuzInstanceAsync()
        {
            var process = new ProcessStartInfo("caltenor.exe");
            process.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            process.Arguments = startUpSalt;
            await Task.Delay(500);
            Process.Start(process);
            this.Close();
            Process.GetCurrentProcess().Kill();
        }

        public int ToggleSchwungCount = 0;

        /// <summary>
        /// Reads the 32-bit registry view of the v4\Full key and takes the presence of a "Release"
        /// value as .NET 4.5 or later. If the key or the value is missing, it offers the download
        /// page and then kills the process, whichever button was pressed.
        /// </summary>
        private static void CheckNetVersion()
        {
            using (RegistryKey installed_versions = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (installed_versions != null && installed_versions.GetValue("Release") != null) //Now we know that .NET 4.5 is installed.  
                {

                }
                else
                {
                    Console.WriteLine(".NET Framework Version 4.5 or later is not detected.");
                    // MessageBoxResult.Yes turns into the string "Yes", so only the Yes button
                    // opens the download page.
                    if (MessageBox.Show("Ouch! :c\nThe Launcher can not run without .NET Framework Version 4.5 or later. Please make sure to install the latest version.\n\n\nWould you like to download it?", "Error", MessageBoxButton.YesNo, MessageBoxImage.Information).ToString() == "Yes")
                    {
                        Process.Start("https://dotnet.microsoft.com/download/dotnet-framework/net472");
                    }
                    Process.GetCurrentProcess().Kill();
                }
            }
        }

        private void Webbrowser_Loaded(object sender, EventArgs e)
        {
            MessageBox.Show("Nothin here yet");
        }

        /// <summary>
        /// Probes write access by creating and deleting a temp file next to the executable. Only
        /// UnauthorizedAccessException is turned into false; any other IO exception goes on to the
        /// caller.
        /// </summary>
        private bool CheckIOPermissions()
        {
            try
            {
                //check write permission
                string tmpfile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\$$$$tmp.file";
                using (FileStream myfile = File.Create(tmpfile))
                {
                    myfile.Close();
                }
                File.Delete(tmpfile);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                MessageBox.Show("Oh no! :c The Launcher has no access to " + path + "\nPlease make sure to set full permissions.\nPlease contact us if you need more help.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // The window starts in its idle look; case 3 of downloader_ProgressChanged switches to
            // the animated look once a download is underway.
            schwung.Visibility = Visibility.Hidden;
            BG_StartBTN.Visibility = Visibility.Hidden;
            BG_StartBTN_NONANIMATED.Visibility = Visibility.Visible;
            infoIcon.Visibility = Visibility.Hidden;
            finishIcon.Visibility = Visibility.Hidden;
            // Not awaited. Because CheckStatusAsync has no await, the .NET check has finished by
            // the next line.
            CheckStatusAsync();

            // The Aibatt window gets its native handle through EnsureHandle without being shown,
            // because that handle is handed to the Webbox created next.
            Aibatt aibatt = new Aibatt(_aibatt);
            aibatt.Width = 619;
            aibatt.Height = 316;
            aibatt.AllowsTransparency = true;
            IntPtr aibattHandle = new WindowInteropHelper(aibatt).EnsureHandle();
            //slider
            sliderBox = new Webbox(_sliderBox, aibattHandle);
            // webboxHost is static and is read right after the Webbox is built, so it must already
            // refer to a window at this point.
            webboxHost.AllowsTransparency = true;
            webboxHost.Topmost = false;
            WebBrowser sliderBrowser = sliderBox.WebBrowser;
            // Navigation starts while the slider is hidden; CheckMaintenanceStatus shows it once
            // the server reports no maintenance and the window isn't minimized.
            sliderBrowser.Navigate(new Uri(sliderUrl));
            sliderBox.Visibility = Visibility.Hidden;

            // Launcher folder with a trailing backslash, handed to the Options dialog.
            currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";

            // Created without initial ownership and then waited on for up to 3 s. A freshly
            // restarted launcher can therefore wait for the previous instance to exit and release
            // the mutex.
            _patchmutex = new Mutex(false, PATCHMUTEX);
            //wait in case we restarted the launcher ourselfs
            try
            {
                // The timeout means another live launcher owns the mutex. This instance drops its
                // handle and ends itself.
                if (!_patchmutex.WaitOne(TimeSpan.FromSeconds(3), false))
                {
                    _patchmutex.Dispose();
                    _patchmutex = null; // not ours, so Window_Closing has none to release
                    this.Close();
                    Process.GetCurrentProcess().Kill();
                    return;
                }
            }
            catch (AbandonedMutexException e)
            {
                //this is okay in this case - an existing patcher was restarted for some reason. (e.g. manually reset permission or updated patcher)
            }

            // Without write access, the same executable is started again with the "runas" verb to
            // ask for elevation, and this instance ends.
            if (!CheckIOPermissions())
            {
                ProcessStartInfo procInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location);
                procInfo.Verb = "runas";
                Process.Start(procInfo);
                this.Close();
                Process.GetCurrentProcess().Kill();
            }
            else
            {
                // The worker is created on the UI thread, so ProgressChanged and
                // RunWorkerCompleted run on the UI thread while DoWork runs on a pool thread.
                _worker.WorkerReportsProgress = _worker.WorkerSupportsCancellation = true;
                _worker.DoWork += new System.ComponentModel.DoWorkEventHandler(downloader_DoWork);
                _worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(downloader_ProgressChanged);
                _worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(downloader_RunWorkerCompleted);

                DoubleAnimation animA = new DoubleAnimation
                {
                    From = 0,
                    To = 23,
                    AutoReverse = true,
                    Duration = new TimeSpan(0, 0, 10),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                DoubleAnimation animWiggle = new DoubleAnimation
                {
                    From = 0,
                    To = 5,
                    Duration = new TimeSpan(0, 0, 0, 4),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true,
                };

                // Starts the polling loop; it is the only place in this file that starts the
                // worker.
                StartMaintenanceCheck();
            }
        }

        /// <summary>
        /// After every CheckMaintenanceStatus the flag is false again, so this loop keeps calling
        /// it every 2.5 s for as long as the window lives.
        /// </summary>
        private async void StartMaintenanceCheck()
        {
            while (!isCheckingMaintenance)
            {
                await CheckMaintenanceStatus();
                await Task.Delay(2500);
            }
        }

        /// <summary>
        /// Fetches the maintenance flag in an inner loop until the answer is "false", pausing 2.5 s
        /// between answers that aren't. The text is trimmed and lower-cased, so "TRUE\n" counts as
        /// "true", while any other text changes nothing and is asked for again.
        /// </summary>
        private async Task CheckMaintenanceStatus()
        {
            try
            {
                isCheckingMaintenance = true;
                using (var client = new HttpClient())
                {
                    while (true)
                    {
                        // Fetch the maintenance flag
                        var maintenanceCheckURL = $"{SERVERURL}\\MaintanenceCheck.txt";
                        string content = await client.GetStringAsync(maintenanceCheckURL);
                        content = content.Trim().ToLower();

                        if (content == "true")
                        {
                            // Server ist in Wartung
                            if (maintWindow == null)
                            {
                                // This block runs only when no maintenance window is open yet, so
                                // repeated "true" answers don't open more windows or cancel again.
                                maintWindow = new WndMaintenance(this)
                                {
                                    Topmost = false
                                };
                                maintWindow.Show();
                                stopwatch.Stop();
                                if (_worker.IsBusy && !_worker.CancellationPending)
                                {
                                    // CancelAsync only sets CancellationPending, and DownloadFile
                                    // checks it after each chunk of a listed file. The run then
                                    // ends with PATCH_CANCELLED, for which
                                    // downloader_RunWorkerCompleted has no case, so the UI stays
                                    // unchanged until the worker is started again.
                                    _worker.CancelAsync();
                                }
                                sliderBox.Visibility = Visibility.Hidden;
                                buttStart.IsEnabled = false;
                                // Clearing this lets the "false" branch start a fresh download run
                                // after maintenance.
                                hasWorkerStarted = false;
                            }
                        }
                        else if (content == "false")
                        {
                            // Server ist nicht in Wartung
                            if (maintWindow != null)
                            {
                                // Closing the maintenance window and showing WndMessage happen
                                // only on the change from maintenance to no maintenance.
                                maintWindow.Close();
                                maintWindow = null;
                                WndMessage messageWindow = new WndMessage(this);
                                messageWindow.Show();
                            }
                            // maintWindow is null here on every path, so the worker starts only if
                            // it is idle and hasn't been started since the last maintenance (or at
                            // all).
                            bool shouldStartWorker = !_worker.IsBusy && (!hasWorkerStarted || maintWindow != null);

                            if (shouldStartWorker)
                            {
                                // This stopwatch's ElapsedMilliseconds gates the switch to the
                                // animated look in case 3 of downloader_ProgressChanged.
                                stopwatch.Start();
                                // Clears an Error state that a failed earlier run may have left on
                                // the taskbar button.
                                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                                _worker.RunWorkerAsync();
                                hasWorkerStarted = true;
                            }
                            // Server ist nicht in Wartung
                            if (MaintCheckCounter == 0)
                            {
                                await Task.Delay(2000);
                                if (WindowState != WindowState.Minimized)
                                {
                                    sliderBox.Visibility = Visibility.Visible;
                                }
                                break; // Beende den Check, da wir den gewünschten Zustand erreicht haben

                            }
                            else
                            {
                                if (WindowState != WindowState.Minimized)
                                {
                                    sliderBox.Visibility = Visibility.Visible;
                                }

                                break; // Beende den Check, da wir den gewünschten Zustand erreicht haben

                            }
                        }

                        // Warte für kurze Zeit bevor der nächste Versuch unternommen wird
                        await Task.Delay(2500);
                        // Reached only after an answer other than "false", so the counter counts
                        // retries before maintenance ended.
                        MaintCheckCounter++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreachable server or an HTTP error status from
                // GetStringAsync, ends this pass quietly; the finally block lets
                // StartMaintenanceCheck try again 2.5 s later.
                return;
            }
            finally
            {
                isCheckingMaintenance = false;
            }
        }

        /// <summary>
        /// Registry.GetValue returns the given default (null) when the value is missing, and null
        /// when the key is missing, so both count as a first run.
        /// </summary>
        private bool IsFirstRun()
        {
            object firstRunValue = Registry.GetValue("HKEY_CURRENT_USER\\MOE\\MOEV3\\Launcher", "FirstRun", null);
            return firstRunValue == null;
        }

        /// <summary>
        /// Writes the string "0"; IsFirstRun only checks whether some value exists, not what it is.
        /// </summary>
        private void SetFirstRunFlag()
        {
            Registry.SetValue("HKEY_CURRENT_USER\\MOE\\MOEV3\\\\Launcher", "FirstRun", "0");
        }
        /// <summary>
        /// CacheOption OnLoad makes EndInit read the whole stream, so the MemoryStream can be
        /// disposed before return. Freeze lets the image be used from other threads. Null or empty
        /// input gives null.
        /// </summary>
        private BitmapImage LoadImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0) return null;
            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button drags the borderless window; other buttons are ignored.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        }

        [DllImport("user32.dll")]
        internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// Two 32-bit ints in this order, the same layout as the Win32 POINT the user32 imports
        /// expect.
        /// </summary>
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }

            /// <summary>
            /// Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4.
            /// </summary>
            public POINT(Point pt)
            {
                X = Convert.ToInt32(pt.X);
                Y = Convert.ToInt32(pt.Y);
            }
        }

        internal class Resolution
        {
            public string displayName;
            public int width;
            public int height;
        }

        /// <summary>
        /// Kept in the written order, which isn't sorted by size: 1600x1200 comes before 1360x768.
        /// </summary>
        internal static Resolution[] availResolutions =
        {
            new Resolution{ displayName = "1024x768", width = 1024, height = 768 },
            new Resolution{ displayName = "1280x1024", width = 1280, height = 1024 },
            new Resolution{ displayName = "1280x720 (wide)", width = 1280, height = 720 },
            new Resolution{ displayName = "1280x768 (wide)", width = 1280, height = 768 },
            new Resolution{ displayName = "1280x800 (wide)", width = 1280, height = 800 },
            new Resolution{ displayName = "1600x1200", width = 1600, height = 1200 },
            new Resolution{ displayName = "1360x768 (wide)", width = 1360, height = 768 },
            new Resolution{ displayName = "1400x1050", width = 1400, height = 1050 },
            new Resolution{ displayName = "1440x900 (wide)", width = 1440, height = 900 },
            new Resolution{ displayName = "1680x1050 (wide)", width = 1680, height = 1050 },
            new Resolution{ displayName = "1920x1080 (Fullscreen Only)", width = 1920, height = 1080 },
            new Resolution{ displayName = "2560x1440 (wide)", width = 2560, height = 1440 },
            new Resolution{ displayName = "3440x1440 (wide)", width = 3440, height = 1440 },
            new Resolution{ displayName = "3840x2160 (wide)", width = 3840, height = 2160 },
            new Resolution{ displayName = "4096x2304 (wide)", width = 4096, height = 2304 }
        };

        private Stopwatch stopwatch = new Stopwatch();
        private Mutex _patchmutex = null;
        private int totalFileSize = 0;
        public static bool useNewConfigFormat = false;
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        /// <summary>
        /// Result codes that DownloadFile returns and downloader_DoWork puts into e.Result for
        /// downloader_RunWorkerCompleted to act on.
        /// </summary>
        enum eDlNotify
        {
            PATCH_COMPLETE,       //Successful Download
            PATCH_ERR_NOTFOUND,   //File not found online (404)
            PATCH_ERR_CONNECT,    //Error while attempting to download (Server problems or Intranet interruption)
            PATCH_CANCELLED,      //Download was aborted
            PATCH_RESTART,        //The patcher requires a restart
        }
        /// <summary>
        /// Running total of decompressed bytes over every download in this process, list and
        /// launcher included; it is never reset.
        /// </summary>
        private long BPs = 0;

        // Datei-Download-Funktion
        private static string lastFile = "";
        /// <summary>
        /// Downloads SERVERURL + name + ".gz" and writes the decompressed bytes into the caller's
        /// stream. A 404 returns at once. Socket-level failures are retried every 2 s without limit
        /// unless the worker is cancelling. Other IO failures return PATCH_ERR_CONNECT. With a null
        /// worker there is no progress and no cancellation.
        /// </summary>
        private eDlNotify DownloadFile(string name, Stream stream, BackgroundWorker worker, WebClient client)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // 256 KiB read buffer, reused for every chunk of the decompressed stream.
            byte[] buffer = new byte[1024 * 256];

            // For "list.txt" this gives SERVERURL + "list.txt.gz". Any occurrence of the launcher
            // folder path plus a backslash is replaced by "/".
            name = (SERVERURL + name + ".gz").Replace(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\", "/");

            int count;
            long total_length;
            long totalDownloadedByte;

            while (true)
            {
                try
                {
                    // Both MemoryStream and FileStream can be truncated, so a retry doesn't leave
                    // earlier partial bytes in front of the new ones.
                    stream.SetLength(0); // a retry writes the file again from its start
                    using (Stream instream = client.OpenRead(name))
                    {
                        using (GZipStream gzstream = new GZipStream(instream, CompressionMode.Decompress))
                        {
                            count = 0;
                            total_length = 0;

                            if (client.ResponseHeaders != null && client.ResponseHeaders["Content-Length"] != null)
                            {
                                // Content-Length is the compressed size, but totalDownloadedByte
                                // counts decompressed bytes. With 1000 bytes on the wire inflating
                                // to 3000, the percentage reaches 300 and is clamped to 100 below;
                                // without the header it stays 0.
                                total_length = Convert.ToInt64(client.ResponseHeaders["Content-Length"]);
                            }

                            totalDownloadedByte = 0;
                            while ((count = gzstream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                BPs += count;
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                }));
                                stream.Write(buffer, 0, count);
                                // Checked after each chunk is written, so a cancelled file is left
                                // partly written for the caller to delete.
                                if (worker != null && worker.CancellationPending) return eDlNotify.PATCH_CANCELLED;
                                totalDownloadedByte = totalDownloadedByte + count;
                                int progressPercentage = total_length > 0 ? (int)((totalDownloadedByte * 100) / total_length) : 0;
                                if (progressPercentage > 100) progressPercentage = 100; // Sicherstellen, dass der Wert nicht größer als 100 ist
                                // Two reports per chunk: state 1 carries the file percentage, and
                                // state 3 refreshes speed, size and file name (its value of 1 is
                                // not used).
                                worker?.ReportProgress(progressPercentage, 1);
                                worker?.ReportProgress(1, 3);
                                lastFile = name;
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                    // A 404 isn't retried; lastFile is set so the error dialog can name the
                    // missing file.
                    if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        lastFile = name;
                        return eDlNotify.PATCH_ERR_NOTFOUND;
                    }

                    // Any other web error shows the retry text and retries the same URL after 2 s,
                    // unless cancellation is pending.
                    this.HandleConnectionError(worker, ex.Message);
                    if (worker != null && worker.CancellationPending) return eDlNotify.PATCH_CANCELLED;
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                catch (IOException ex)
                {
                    // Only an IOException caused by a socket error is retried; every other
                    // IOException gives up with PATCH_ERR_CONNECT.
                    if (ex.InnerException is System.Net.Sockets.SocketException)
                    {
                        this.HandleConnectionError(worker, ex.Message);
                        if (worker != null && worker.CancellationPending) return eDlNotify.PATCH_CANCELLED;
                        System.Threading.Thread.Sleep(2000);
                    }
                    else
                    {
                        return eDlNotify.PATCH_ERR_CONNECT;
                    }
                    continue;
                }

                // Wenn der Download erfolgreich abgeschlossen wurde, brechen wir die Wiederholungsschleife ab
                break;
            }

            return eDlNotify.PATCH_COMPLETE;
        }

        /// <summary>
        /// Shown on the UI thread through Dispatcher.Invoke, because DownloadFile runs on the
        /// worker thread.
        /// </summary>
        private void HandleConnectionError(BackgroundWorker worker, string errorMessage)
        {
            this.Dispatcher.Invoke(new Action(() => { downloadType.Text = "Network Error! Retrying..."; }));
        }

        /// <summary>
        /// Runs on the worker thread. It first downloads list.txt into memory, then reads it line
        /// by line. A differing patcher version ends the run by downloading the new launcher.
        /// Directory lines set the folder for later file lines, and file lines that differ from the
        /// local copy are queued. Queued files are downloaded in list order and stamped with the
        /// server time. The outcome goes into e.Result.
        /// </summary>
        private void downloader_DoWork(object sender, DoWorkEventArgs e)
        {
            // Laden wir uns mal eine Liste! :D
            BackgroundWorker worker = sender as BackgroundWorker;

            // The reader wraps the MemoryStream before anything is downloaded into it; it is read
            // only after the stream is rewound.
            using (var m = new MemoryStream())
            {
                using (var sr = new StreamReader(m))
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Proxy = null;
                        sw = Stopwatch.StartNew();

                        // Stream the file
                        // Zeichne verstichene Zeit zur späteren auswertung
                        ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                        // Passing a null worker means the list download reports no progress and
                        // can't be cancelled; it retries network errors until it succeeds, hits a
                        // 404 or fails otherwise.
                        eDlNotify eDl = this.DownloadFile("list.txt", m, null, wc);
                        this.Dispatcher.Invoke(new Action(() => { downloadType.Text = "Loading"; }));
                        // Successful download or do the happy parsing for the file list to download
                        if (sender != null && eDl == eDlNotify.PATCH_COMPLETE)
                        {
                            //gotta read it now! :)
                            m.Seek(0, SeekOrigin.Begin);
                            string temp;
                            string folder = "";
                            char[] delim =
                                new char[] { ' ' }; //only need to seperate it by space; splitting by \n is done inside .NET library already.

                            // Ein super Schachzug gegen Softzipping! :D
                            List<string> strList = new List<string>();
                            List<DateTime> fileTimeList = new List<DateTime>();

                            // Recognised lines are "v N" (patcher version), "d folder" (current
                            // folder) and "f time size x name" (file); any other line is skipped.
                            Regex rxVers = new Regex(@"^v \d+$");
                            Regex rxDir = new Regex(@"^d .*$");
                            // Split with at most 5 parts: [1] is Unix seconds, [2] the byte size,
                            // [3] is not used here, and [4] keeps the rest of the line, spaces
                            // included. For "f 86400 2048 x sub file.dat", [4] is "sub file.dat".
                            Regex rxFile = new Regex(@"^f \d+ \d+ .* .+$");
                            while ((temp = sr.ReadLine()) != null)
                            {
                                //Patch-Versions Nummer bekommen wir, um zu sehen, ob wir den Patcher updaten müssen. Inkrementiert versteht sich :D
                                if (rxVers.IsMatch(temp))
                                {
                                    // Substring(2) drops the "v " prefix; the regex already makes
                                    // sure only digits are left.
                                    int newPatcherVersion = Convert.ToInt32(temp.Substring(2));
                                    if (newPatcherVersion != PATCHVERSION)
                                    {
                                        //Ouh yeah, new update! Better download the new supersexy patcher! Woot!
                                        using (var fs = File.Create(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\newLauncher.exe"))
                                        {
                                            this.Dispatcher.Invoke(new Action(() => { downloadType.Text = "Updating Patcher"; }));
                                            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                                            eDl = this.DownloadFile("newLauncher.exe", fs, null, wc);
                                            if (eDl == eDlNotify.PATCH_COMPLETE) e.Result = eDlNotify.PATCH_RESTART;
                                            else e.Result = eDl;
                                            return;
                                        }
                                    }
                                }
                                else if (rxDir.IsMatch(temp))
                                {
                                    //das ist ein Ordner.
                                    if (temp.Length > 2) folder = temp.Substring(2) + "\\";
                                    else folder = "";
                                    if (folder.Length > 0)
                                        Directory.CreateDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + folder);
                                }
                                else if (rxFile.IsMatch(temp))
                                {
                                    //x-xXx Dies ist eine Datei UwU xXx-x
                                    string[] fileData = temp.Split(delim, 5, StringSplitOptions.RemoveEmptyEntries);

                                    //Check if the file does NOT exist, or is a different size. If so, it MUST be different..
                                    bool isDifferentToLocal = true;
                                    string fileSubPath = folder + fileData[4];
                                    DateTime winFileTime = DateTime.MinValue;

                                    FileInfo fInfo = new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fileSubPath);
                                    if (fInfo.Exists)
                                    {
                                        //2nd check: Compare File Size from Header (0->1) to local File Size .
                                        int reportedSize = Convert.ToInt32(fileData[2]);
                                        if (reportedSize == fInfo.Length)
                                        {
                                            //3rd check: Compare times. If it's still the same as locally, we're homo and don't have to download!
                                            winFileTime = new DateTime(1970, 01, 01, 00, 00, 00, System.DateTimeKind.Utc);
                                            winFileTime = winFileTime.AddSeconds(Convert.ToUInt64(fileData[1]));
                                            if (Math.Abs((fInfo.LastWriteTimeUtc - winFileTime).TotalSeconds) <= 2)
                                                isDifferentToLocal = false;
                                        }
                                    }

                                    //total size of files to download calculation. Only include files that are different!.
                                    if (isDifferentToLocal)
                                    {
                                        // winFileTime was only computed when the size matched, so
                                        // it is computed here to give every queued file the
                                        // server's time.
                                        if (winFileTime == DateTime.MinValue)
                                            winFileTime = new DateTime(1970, 01, 01, 00, 00, 00, System.DateTimeKind.Utc)
                                                .AddSeconds(Convert.ToUInt64(fileData[1]));

                                        //log file to download!
                                        fileTimeList.Add(winFileTime);
                                        strList.Add(fileSubPath);


                                    }
                                }
                            }

                            if (strList != null && strList.Count > 0)
                            {
                                int counter = 0;
                                int timeidx = 0;
                                List<Task> decomprList = new List<Task>();
                                // State 0 sends the number of queued files, which becomes
                                // progressEntire.Maximum.
                                worker.ReportProgress(strList.Count, 0); //update total items for progress

                                foreach (string fPath in strList)
                                {
                                    //we gotta download it!
                                    FileStream fs = System.IO.File.Create(
                                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fPath);
                                    this.Dispatcher.Invoke(new Action(() => { }));
                                    // The real worker is passed here, so per-chunk progress is
                                    // reported and cancellation is honoured.
                                    if ((eDl = this.DownloadFile(fPath, fs, worker, wc)) != eDlNotify.PATCH_COMPLETE)
                                    {
                                        //Something happened.. :( Aborting.
                                        fs.Close();
                                        // Any result other than complete, cancellation included,
                                        // deletes the partial file and ends the run with that
                                        // result.
                                        System.IO.File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fPath);
                                        Task.WaitAll(decomprList.ToArray());
                                        e.Result = eDl;
                                        return;
                                    }
                                    else
                                    {
                                        //Finish writing this File!
                                        fs.Flush();
                                        fs.Close();
                                        fs.Dispose();
                                        string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fPath;
                                        DateTime fileTime = fileTimeList[timeidx++];
                                        // Stamping the listed server time is what lets the
                                        // 2-second comparison skip this file on the next run.
                                        File.SetLastWriteTimeUtc(path, fileTime);
                                        // State 2 sends the number of files finished so far.
                                        worker.ReportProgress(++counter, 2);
                                    }
                                }
                                Task.WaitAll(decomprList.ToArray());
                            }
                            sw.Stop();
                        }
                        else if (eDl != eDlNotify.PATCH_COMPLETE)
                        {
                            // The list itself failed (404 or connection), so that code becomes the
                            // run's result.
                            e.Result = eDl;
                            return;
                        }
                    }
                }
            }
            // Also reached when no file differed, so an up-to-date install ends as PATCH_COMPLETE
            // without any file downloads.
            e.Result = eDlNotify.PATCH_COMPLETE;
            return;
        }

        /// <summary>
        /// Runs on the UI thread. UserState picks the meaning: 0 = total file count, 1 = percent of
        /// the current file, 2 = files done, 3 = speed and name refresh.
        /// </summary>
        private void downloader_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int state = Convert.ToInt32(e.UserState);
            switch (state)
            {
                case 0:
                    progressEntire.Maximum = e.ProgressPercentage;
                    downloadcountAll.Text = string.Format("{0}", progressEntire.Maximum.ToString("0"));

                    TotalFiles2.Text = string.Format("{0}", progressEntire.Maximum.ToString("0"));
                    break;
                case 1:
                    progressCurrent.Value = e.ProgressPercentage;

                    // A chunk report of 100 shows "Extracting"; anything below shows
                    // "Downloading".
                    if (e.ProgressPercentage == 100)
                    {
                        downloadType.Text = "Extracting";
                    }
                    else if (e.ProgressPercentage > 99)
                    {

                    }
                    else
                    {
                        downloadType.Text = "Downloading";
                    }

                    break;
                case 2:
                    progressEntire.Value = e.ProgressPercentage;
                    // The taskbar needs a fraction: 3 of 12 files gives 0.25.
                    TaskbarItemInfo.ProgressValue = e.ProgressPercentage / progressEntire.Maximum;
                    downloadcount.Text = string.Format("{0}", progressEntire.Value.ToString("0"));

                    FilesDone2.Text = string.Format("{0}", progressEntire.Value.ToString("0"));
                    // With 12 files and 3 done this is 100 / 12 * 3 = 25, shown as "25%".
                    downloadProzent.Text = string.Format("{0}%", (100d / progressEntire.Maximum * progressEntire.Value).ToString("0"));
                    break;
                case 3:
                    // The animated look is switched on only after the maintenance-poll stopwatch
                    // has run for at least a second.
                    if (stopwatch.ElapsedMilliseconds >= 1000)
                    {
                        schwung.Visibility = Visibility.Visible;
                        BG_StartBTN.Visibility = Visibility.Visible;
                        BG_StartBTN_NONANIMATED.Visibility = Visibility.Hidden;
                        infoIcon.Visibility = Visibility.Visible;
                        finishIcon.Visibility = Visibility.Hidden;
                    }
                    // Bytes become MiB, are divided by sw's seconds and then halved: 20 MiB after
                    // 5 s shows "2.00 mb/s".
                    downloadSpeed.Text = string.Format("{0} mb/s", ((BPs / 1024.0) / 1024.0 / sw.Elapsed.TotalSeconds / 2d).ToString("0.00"));
                    downloadSpeed_Copy.Text = string.Format("{0} mb/s", ((BPs / 1024.0) / 1024.0 / sw.Elapsed.TotalSeconds / 2d).ToString("0.00"));
                    FileSizeX2.Text = string.Format("{0} Mb", ((BPs / 1024.0) / 1024.0).ToString("0.00"));
                    // Strips SERVERURL and ".gz" from the last URL, so SERVERURL + "data/a.dat.gz"
                    // shows as "data/a.dat".
                    FileNameX2.Text = string.Format(lastFile, "").Replace(SERVERURL, "").Replace(".gz", "");
                    break;
            }
        }

        /// <summary>
        /// Starts updater.exe hidden from the entry assembly's folder, tells the user, then closes
        /// and kills this process.
        /// </summary>
        private void CloseAndRestart()
        {
            var info = new ProcessStartInfo()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "updater.exe",
                WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
            };
            Process.Start(info);
            MessageBox.Show("New patch version found. A restart is required.", "Info", MessageBoxButton.OK,
                MessageBoxImage.Information);

            Close();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends and flashes the taskbar button first. e.Error is
        /// checked before e.Result, because reading Result after DoWork threw raises an exception.
        /// </summary>
        private async void downloader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Flash.FlashWindowEx(this);

            //closed the window ourselves
            if (e.Cancelled) Close();

            //check for patching errors
            else if (e.Error != null)
            {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                // Any exception thrown inside DoWork, for example from File.Create or a number
                // conversion, arrives here; it is shown in full and the launcher ends.
                MessageBox.Show(
                    "Woops.. Unfortunately, the Launcher encountered an unexpected problem :( Please take a screenshot of this error message and send it to us:\n" +
                    e.Error.ToString(),
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                Process.GetCurrentProcess().Kill();
            }

            //the download happened :D
            else
            {
                // PATCH_CANCELLED has no case below, so a cancelled run changes nothing here.
                eDlNotify code = (eDlNotify)e.Result;
                switch (code)
                {
                    case eDlNotify.PATCH_RESTART:
                        CloseAndRestart();
                        break;
                    case eDlNotify.PATCH_COMPLETE:
                        progressCurrent.Value = progressCurrent.Maximum;
                        progressEntire.Value = progressEntire.Maximum;
                        schwung.Visibility = Visibility.Hidden;
                        BG_StartBTN.Visibility = Visibility.Hidden;
                        BG_StartBTN_NONANIMATED.Visibility = Visibility.Visible;
                        infoIcon.Visibility = Visibility.Hidden;
                        finishIcon.Visibility = Visibility.Visible;

                        // Start is enabled 500 ms later, after the finished state has been set up.
                        this.Dispatcher.Invoke(new Action(async () =>
                        {
                            await Task.Delay(500);
                            buttStart.IsEnabled = true;
                        }));

                        TaskbarItemInfo.ProgressValue = 1.0;
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            downloadType.Text = "Finished";
                        }));
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                downloadProzent.Text = "100%";
                            }));

                        // Counts down in one-second steps and checks the box again only after
                        // about six seconds, so unchecking it during the countdown stops the game
                        // start.
                        if (Autostart.IsChecked == true)
                        {
                            await Task.Delay(1000);
                            CurrentFileText_Copy75.Text = "Autostart(4)";
                            await Task.Delay(1000);
                            CurrentFileText_Copy75.Text = "Autostart(3)";
                            await Task.Delay(1000);
                            CurrentFileText_Copy75.Text = "Autostart(2)";
                            await Task.Delay(1000);
                            CurrentFileText_Copy75.Text = "Autostart(1)";
                            await Task.Delay(1000);
                            CurrentFileText_Copy75.Text = "Starting...";
                            await Task.Delay(1000);
                            if (Autostart.IsChecked == false)
                            {
                                CurrentFileText_Copy75.Text = "Aborted..";
                                await Task.Delay(1000);
                                CurrentFileText_Copy75.Text = "Autostart";
                                return;
                            }
                            else
                            {
                                // Not awaited; the method kills this process once the game has
                                // started.
                                CreateNeuzInstanceAsync();
                            }
                        }
                        break;
                    case eDlNotify.PATCH_ERR_CONNECT:
                        TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                        MessageBox.Show(
                            "The Launcher couldn't connect to our services. Please make sure you have a stable internet connection.\nIf you think this is a mistake, please contact us.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        // A non-socket IO failure during a download ends the launcher after this
                        // dialog.
                        Close();
                        Process.GetCurrentProcess().Kill();
                        break;
                    case eDlNotify.PATCH_ERR_NOTFOUND:
                        TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                        MessageBox.Show("Ouch! There was an error while trying to load '" + lastFile +
                                        "'. Please contact the support.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                        Process.GetCurrentProcess().Kill();
                        break;
                }
            }
        }

        // Einstellungsknöppi
        private void ButtonSettings_Click(object sender, RoutedEventArgs e)
        {
            // Modal dialog placed at fixed offsets from the window's centre, given the launcher
            // folder.
            Options s = new Options(currentPath);
            s.Owner = this;
            s.Top = Top + (ActualHeight / 2d) - 83;
            s.Left = Left + (ActualWidth / 2d) - 428;
            s.ShowDialog();
        }

        // Beenden
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // While busy, the worker is only asked to cancel; in both cases the process is killed
            // at once, without waiting for the worker.
            if (_worker.IsBusy)
            {
                if (!_worker.CancellationPending) _worker.CancelAsync();
            }
            else Close();
            Process.GetCurrentProcess().Kill();
        }

        // Minimieren
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        // Starten
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            CreateNeuzInstanceAsync();
        }

        private void Autostart_UncheckedChanged(object sender, EventArgs e)
        {
        }

        // Opens up URI in Default Browser
        private void OpenURIInDefaultBrowser(string uri)
        {
            // explorer.exe gets the URI as its argument and opens it with the default handler.
            ProcessStartInfo info = new ProcessStartInfo("explorer.exe", uri);
            Process.Start(info);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            
        }
        private void Button_DISCORD(object sender, RoutedEventArgs e)
        {
            // Passes the URL straight to Process.Start, which opens it through the shell when
            // shell execution is on (the .NET Framework default).
            System.Diagnostics.Process.Start(DISCORDURI);
        }
        private void Button_YOUTUBE(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(YOUTUBEURI);
        }
        private void Button_FACEBOOK(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(FACEBOOKURI);
        }
        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            Process.Start(REGISTERURI);
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(REGISTERURI);
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {

        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The mutex is null if the constructor timed out, so only a mutex this instance
            // acquired is released. Closing runs on the UI thread, which is the thread that
            // acquired it.
            _patchmutex?.ReleaseMutex();
            _patchmutex?.Dispose();
        }
        private void progressCurrent_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
           
        }
        private void Window_StateChanged(object sender, EventArgs e)
        {
        }
    }
}
