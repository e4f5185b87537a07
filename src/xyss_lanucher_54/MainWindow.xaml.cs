/*
 * Drives the launcher window. At start it probes the remote server for a numbered package, and it
 * downloads that package with resume support when the recorded version is old or the game
 * executable is missing. It then unpacks the package and confirms the install. Meanwhile the
 * embedded WebView2 shows the login page, and every navigation is checked for the redirect
 * carrying a secret. The game starts only once both have happened: a redirect that arrives early
 * is kept in last_enter_url and replayed after the install check. Download and unpack run on
 * worker threads, so UI updates go through the Dispatcher. A 500 ms timer turns the shared byte
 * counters into a speed readout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Timer = System.Timers.Timer;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls;
using System.Windows.Markup;

namespace xyss_lanucher_54
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow {
        public delegate void ProgressBarSetter(double value);

        /// <summary>
        /// Created by StartUpdate and disabled by StopUpdate, which needs it to exist.
        /// </summary>
        Timer updateTimer = null;
        /// <summary>
        /// Byte count at the previous timer tick; Update subtracts it from currentValue to get the
        /// speed.
        /// </summary>
        private double lastValue = 0;
        /// <summary>
        /// Bytes written so far; the download worker thread sets it and the timer callback reads
        /// it.
        /// </summary>
        private double currentValue = 0;
        /// <summary>
        /// 104,857,600 bytes (100 MiB); above this Update shows the current size with no decimals.
        /// </summary>
        private int M100 = 1024 * 1024 * 100;

        private string channelArgs;
        private string gameZip;
        private string gameExe;
        private const string zipName = "xxsy.zip";
        private const string exeName = "Game.exe";
        private const string exeDir = "\\xxsy\\";
        private const string remoteZipPath = "http://cdn.gameres.example/qr03/cn/pc/w54/w54_pc_{0}.zip";
        private const string originZipPath = "http://cdn.gameres.example/qr03/cn/pc/w54/w54_pc.zip";
        /// <summary>
        /// GetRemoteZipPath probes numbered package names from this value down to 1.
        /// </summary>
        private const int maxCheckZip = 10;
        /// <summary>
        /// Retries after a failed first request in DownloadHttpFile, so up to 11 tries before the
        /// launcher exits.
        /// </summary>
        private const int maxDownloadRetry = 10;
        /// <summary>
        /// Set only by GameCheck once the executable is confirmed; until then TryStartGame will not
        /// launch.
        /// </summary>
        private bool download_complete;
        private const string login_url = "https://login.gamesdk.example/pcsdk/";
        private const string redirect_url = "https://www.gameportal.example";
        /// <summary>
        /// Login redirect that arrived before the install finished; replayed after GameCheck in
        /// OnFileUnpack or DownLoadCheck.
        /// </summary>
        private string last_enter_url;

        public MainWindow()
        {
            InitializeComponent();
        }

        public MainWindow(string args) {
            InitializeComponent();
            // The ratio is 96 divided by the X value from WindowUtil.GetDpiByWin32, applied to the
            // 800×450 design size; e.g. a value of 120 gives 0.8 and a 640×360 window and content.
            double ratio = 96 / WindowUtil.GetDpiByWin32().X;
            content.RenderTransform = new ScaleTransform(1, 1);
            this.Width = ratio * 800;
            this.Height = ratio * 450;
            content.Width = ratio * 800;
            content.Height = ratio * 450;
            InitParam(args);
            // Setting Source starts loading the login page; its navigations reach
            // Web_NavigationStarting.
            webView.Source = new Uri(GetLoginUrl());
        }
        private void InitParam(string args) {
            download_complete = false;
            
            // Raises the per-host connection limit that ServicePointManager applies to the HTTP
            // requests made later.
            ServicePointManager.DefaultConnectionLimit = 50;

            // The package is downloaded into the launcher's own folder and unpacked into that same
            // folder, which must then contain this executable.
            gameZip = AppDomain.CurrentDomain.BaseDirectory + "w54_pc.zip";

            gameExe = AppDomain.CurrentDomain.BaseDirectory + "\\w54_pc\\qr03_w54.exe";

            channelArgs = args;
        }
        /// <summary>
        /// The redirect parameter is the same redirect_url that TryStartGame later looks for in
        /// navigation URLs.
        /// </summary>
        private string GetLoginUrl()
        {
            var result = new StringBuilder(login_url);
            result.Append("?redirect=");
            result.Append(redirect_url);
            //游戏ID
            result.Append("&gameid=YOUR_GAME_ID");
            return result.ToString();
        }
        private void Web_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri == null) return;
            TryStartGame(e.Uri.ToString());
        }
        public void TryStartGame(string url)
        {
            // Only URLs containing both the redirect address and a secret query are acted on; all
            // others are ignored.
            if (url.Contains(redirect_url) && url.Contains("?secret="))
            {
                // Logs only the part before the first '?', so the secret query stays out of the
                // log.
                LogMgr.Info(url.Substring(0, url.IndexOf("?")));
                if (download_complete == false)
                {
                    // Runs on the UI thread; the URL is kept so the install path can start the
                    // game after GameCheck succeeds.
                    StartTip.Dispatcher.Invoke(() => {
                        StartTip.Content = "需要等待安装完成才能进入游戏";
                        last_enter_url = url;
                    });
                }
                else
                {
                    // Everything after the first '?' becomes the game argument; e.g.
                    // '...?secret=abc&x=1' passes 'secret=abc&x=1'.
                    int index = url.IndexOf("?");
                    string param = url.Substring(index + 1);
                    RealStartGame(param);
                }
            }
        }
        public void StartLaunch(int version)
        {
            DownLoadCheck(version);
        }

        /// <summary>
        /// Setup and the first request run on the calling thread and touch pbDown and TotalSize
        /// directly, so this must be called on the UI thread. The body is then streamed on a
        /// thread-pool thread, and OnFileDown always runs on a thread-pool thread.
        /// </summary>
        public void DownloadHttpFile(string http_url, string save_url, Action OnFileDown, int retry = 0)
        {
            WebResponse response = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(http_url);

            long lStartPos = 0;
            FileStream fileStream;

            LogMgr.Info("文件检查...");
            // An existing file is treated as a partial download: a plain request reads the full
            // size to compare with the bytes on disk.
            if (File.Exists(save_url))
            {
                response = request.GetResponse();
                fileStream = File.OpenWrite(save_url);
                lStartPos = fileStream.Length;
                // Equal sizes mean the file is complete, e.g. 50,000,000 bytes on disk against a
                // ContentLength of 50,000,000; the callback still runs on a thread-pool thread, as
                // after a real download.
                if (response.ContentLength == lStartPos)
                {
                    LogMgr.Info("文件已存在 无需下载");
                    fileStream.Close();
                    response.Close();
                    request.Abort();
                    ThreadPool.QueueUserWorkItem((obj) =>
                    {
                        OnFileDown?.Invoke();
                    });
                    return;
                }

                // Otherwise a new request asks only for the bytes from lStartPos onward, and the
                // stream is moved past the existing bytes so new data is appended.
                response.Close();
                request.Abort();
                request = (HttpWebRequest)WebRequest.Create(http_url);
                request.AddRange(lStartPos);
                fileStream.Seek(lStartPos, SeekOrigin.Current);
            }
            else
            {
                fileStream = new FileStream(save_url, FileMode.Create);
                lStartPos = 0;
            }

            try
            {
                response = request.GetResponse();
            }
            catch (Exception e)
            {
                LogMgr.Error("Exception " + e.Message);
                fileStream.Close();
                response?.Close();
                request.Abort();
                // The partial file is deleted before retrying, so every retry downloads from byte
                // 0.
                File.Delete(save_url);
                //有限次重试，之后提示并退出
                if (retry < maxDownloadRetry)
                {
                    // Retries recursively on the same thread with the counter raised; after
                    // maxDownloadRetry retries the launcher reports a timeout and exits.
                    DownloadHttpFile(http_url, save_url, OnFileDown, retry + 1);
                    return;
                }
                MessageBox.Show("文件下载超时，请重新下载!");
                Environment.Exit(0);
                return;
            }

            if (response == null) return;

            // For a range request ContentLength counts only the remaining bytes, so the bytes
            // already on disk are added back; e.g. 40,000,000 on disk plus 60,000,000 remaining
            // gives a maximum of 100,000,000.
            double length = response.ContentLength + lStartPos;
            pbDown.Maximum = length;
            TotalSize.Content = GetFormatString(length, "{0:N0}{1}");
            // Seeding both counters with the resume offset keeps the first speed reading from
            // counting bytes that were already on disk.
            lastValue = lStartPos;
            currentValue = lStartPos;

            ThreadPool.QueueUserWorkItem((obj) =>
            {
                Stream netStream = null;
                try
                {
                    netStream = response.GetResponseStream();
                    // A read that stalls for 30 seconds throws, which lands in the catch below and
                    // ends the process.
                    netStream.ReadTimeout = 30000;
                    netStream.WriteTimeout = 30000;
                    byte[] bt = new Byte[1024];
                    long lCurrent = lStartPos;

                    int nSize = netStream.Read(bt, 0, bt.Length);
                    while (nSize > 0)
                    {
                        fileStream.Write(bt, 0, nSize);
                        lCurrent += nSize;
                        currentValue = lCurrent;
                        // Blocks on a Dispatcher call for each chunk of up to 1 KB.
                        StartSetProgressBar(lCurrent);
                        nSize = netStream.Read(bt, 0, bt.Length);
                    }

                    netStream.Close();
                    fileStream.Close();
                    response.Close();
                    // Called only after the stream ends and the file is closed, so the callback
                    // can open the finished file.
                    OnFileDown?.Invoke();
                }
                catch (Exception e)
                {
                    LogMgr.Error("netStream Exception " + e.Message);
                    netStream.Close();
                    fileStream.Close();
                    response.Close();

                    MessageBox.Show("文件下载超时，请重新下载!");
                    Environment.Exit(0);
                }
            });

        }

        /// <summary>
        /// Download callback on a thread-pool thread: it stops the speed timer, then unpacks into
        /// the launcher folder.
        /// </summary>
        void OnFileDownLoad()
        {
            StopUpdate();
            UnPack(gameZip, AppDomain.CurrentDomain.BaseDirectory);
        }

        void UnPack(string file, string dir)
        {
            // The same bar setter drives unpacking, but ZipUtil reports bytes per entry, so the
            // bar restarts from 0 for each file, with the package size still as maximum.
            ZipUtil.Unpack(file, dir, pbDown, StartSetProgressBar, OnFileUnpack);
        }

        void StartSetProgressBar(long value)
        {
            this.Dispatcher.Invoke(new ProgressBarSetter(SetProgressBar), new object[] { value });
        }

        void OnFileUnpack(bool success)
        {
            if (success)
            {
                // The new version is recorded only after a successful unpack, so after a failure
                // NeedNewVer stays true and the next start downloads again.
                if (VersionCheck.NeedNewVer())
                    VersionCheck.UpdateZipVersion();

                // GameCheck exits the process when the executable is missing, so the replay below
                // only happens for a complete install.
                GameCheck();
                //已登录则带上登录的secret启动，否则等待登录
                if (last_enter_url != null)
                    TryStartGame(last_enter_url);
            }
            else
            {
                // Deleting the package keeps the next start from finding a full-size file and
                // skipping the download.
                MessageBox.Show("설치文件损坏，请重新下载!");
                //删除压缩包
                File.Delete(gameZip);
                Environment.Exit(0);
            }
        }


        /// <summary>
        /// Confirms the unpacked executable, removes the package and opens the gate in
        /// TryStartGame; when no download happened, File.Delete does not throw on the absent
        /// package.
        /// </summary>
        void GameCheck()
        {
            if (File.Exists(gameExe))
            {
                File.Delete(gameZip);
                download_complete = true;

                // Marshalled because GameCheck can run on the unpack thread.
                speedText.Dispatcher.Invoke(() =>
                {
                    speedText.Content = "下载完成";
                    SetProgressBar(pbDown.Maximum);
                });

            }
            else
            {
                MessageBox.Show("文件丢失，请重新下载！");
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Launches the game with the channel arguments, a space, then the login query; e.g.
        /// channel 'a b' and 'secret=x' give 'a b secret=x'. The launcher exits in every outcome.
        /// </summary>
        void RealStartGame(string param)
        {
            if (File.Exists(gameExe))
            {
                var args = new StringBuilder();
                if (channelArgs != null)
                {
                    args.Append(channelArgs);
                    args.Append(" ");
                    args.Append(param);
                }
                else
                {
                    MessageBox.Show("下载配置出错,请检查网络！");
                    Environment.Exit(0);
                    return;
                }

                ProcessStartInfo info = new ProcessStartInfo(gameExe, args.ToString());

                var p = new Process();
                p.StartInfo = info;
                try
                {
                    if (p.Start())
                    {
                        Environment.Exit(0);
                    }
                    else
                    {
                        MessageBox.Show("启动失败，请重新启动！");
                        Environment.Exit(0);
                    }
                }
                catch (Exception e)
                {
                    LogMgr.Info("process error " + e.Message);
                    MessageBox.Show("启动失败，请检查游戏程序是否被占用, 重新启动！");
                    Environment.Exit(0);
                }
            }
            else
            {
                MessageBox.Show("文件丢失，请重新下载！");
                Environment.Exit(0);
            }
        }

        public void SetProgressBar(double value)
        {
            pbDown.Value = value;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread every 500 ms, which is why
        /// Update goes through the Dispatcher.
        /// </summary>
        void StartUpdate()
        {
            updateTimer = new Timer(500);
            updateTimer.Elapsed += Update;
            updateTimer.AutoReset = true;
            updateTimer.Enabled = true;
        }

        /// <summary>
        /// Reached only through OnFileDownLoad, which is passed only after DownLoadCheck called
        /// StartUpdate, so updateTimer is set.
        /// </summary>
        void StopUpdate()
        {
            updateTimer.Enabled = false;
            speedText.Dispatcher.Invoke(() =>
            {
                speedText.Content = "正在安装...";
                CurSize.Content = "";
                CurSize.HorizontalContentAlignment = HorizontalAlignment.Center;
                CurSize.HorizontalAlignment = HorizontalAlignment.Center;
                TotalSize.Content = "";
            });
        }

        /// <summary>
        /// The byte delta is doubled because ticks are 500 ms apart; e.g. 512,000 bytes since the
        /// last tick shows as 1000K/s.
        /// </summary>
        private void Update(object sender, ElapsedEventArgs e)
        {
            speedText.Dispatcher.Invoke(() =>
            {
                string speed = GetFormatString((currentValue - lastValue) * 2, "{0:0.##}{1}");
                string curSize = GetFormatString(currentValue, currentValue > M100? "{0:N0}{1}" : "{0:0.#}{1}");
                speedText.Content = string.Format("下载中...{0}/s", speed);
                CurSize.Content = string.Format("{0}/", curSize);
                lastValue = currentValue;
            });
        }

        /// <summary>
        /// Divides by 1024 at most twice, so units stop at M; e.g. 5,242,880 gives 5M, 3 GiB shows
        /// as 3072M, and exactly 1024 stays 1024B because the test is strict.
        /// </summary>
        private string GetFormatString(double value, string format)
        {
            int count = 0;
            while (value > 1024 && count < 2)
            {
                value /= 1024;
                count++;
            }
            return string.Format(format, value, GetUnit(count));
        }

        /// <summary>
        /// Counts other than 0 to 2 give an empty unit, a count GetFormatString never produces.
        /// </summary>
        private string GetUnit(int count)
        {
            switch (count)
            {
                case 0:
                    return "B";
                case 1:
                    return "K";
                case 2:
                    return "M";
            }
            return "";
        }


        /// <summary>
        /// A left-button press on this area lets the window be dragged.
        /// </summary>
        private void ClickArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        //远程下载一个发行版包，以及更新版本信息
        void DownLoadCheck(int version)
        {
            // 获取大版本 
            string gameDownUrl = GetRemoteZipPath(version);
            // GetRemoteZipPath has already probed the server by this point, even when nothing will
            // be downloaded.
            LogMgr.Info("DownLoadCheck... " + gameDownUrl + " ... " + VersionCheck.NeedNewVer().ToString() + " ... " + File.Exists(gameExe).ToString());
            // A download is needed when the package version file is missing or older, or when the
            // executable is gone.
            if (VersionCheck.NeedNewVer() || !File.Exists(gameExe))
            {
                // The chosen URL is checked again; the unnumbered fallback from GetRemoteZipPath
                // was never probed.
                if (DownLoadUtil.HttpFileExist(gameDownUrl))
                {
                    StartUpdate();
                    DownloadHttpFile(gameDownUrl, gameZip, OnFileDownLoad);
                }
                else
                {
                    LogMgr.Error("服务器文件不存在！");
                    // With no package on the server, an existing install is used if its executable
                    // is present; otherwise GameCheck exits.
                    GameCheck();
                }
            }
            else
            {
                // Nothing to download, so the install is confirmed at once and a login redirect
                // already received starts the game.
                GameCheck();
                //已登录则带上登录的secret启动，否则等待登录
                if (last_enter_url != null)
                    TryStartGame(last_enter_url);
            }
        }

        /// <summary>
        /// Returns the first numbered name that answers, i.e. the highest of 10 down to 1, or the
        /// unnumbered name if none does. The up to 10 requests run one after another on the calling
        /// thread.
        /// </summary>
        private string GetRemoteZipPath(int version)
        {
            for (int i = maxCheckZip; i > 0; i--)
            {
                string zipUrl = string.Format(remoteZipPath, i);
                if (DownLoadUtil.HttpFileExist(zipUrl))
                    return zipUrl;
            }

            return originZipPath;
        }

        private void OnClickClose(object sender, RoutedEventArgs e)
        {
            // Environment.Exit ends the process at once, including any download or unpack threads.
            Environment.Exit(0);
        }

        private void OnClickMini(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
    }
}
