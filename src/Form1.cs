/*
 * Runs as a tray-only Windows Forms app that launches an external downloader process on a timer,
 * on a menu click, or when another process signals a named event, and shows the result through the
 * tray icon and balloon tips. The constructor merges and checks the command-line parameters,
 * starts the first download thread and the repeat timer, then starts a thread that polls the named
 * event. Each download thread runs dowload, which uses INI flags and a settings helper's exit code
 * to decide whether callDownload runs. callDownload estimates the total size from a server reply,
 * samples a temp folder every 20 seconds for progress, runs the downloader and records its exit
 * code in static flags. Form1_FormClosed turns those flags into the process exit code (0, 100, 1
 * or 2).
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HydraDownloaderUI
{
    /// <summary>
    /// The form is created minimized and kept out of the taskbar, so the tray icon and its context
    /// menu are the only visible UI.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Each status has its own .ico file, picked in setIcon; unknown values fall back to the
        /// idle icon.
        /// </summary>
        public enum ICON_STATUS
        {
            ICON_IDLE = 0,
            ICON_DOWNLOADING,
            ICON_DOWNLOADED,
            ICON_NOUPDATE,
            ICON_DOWNLOADFAIL
        }
        /// <summary>
        /// Milliseconds between timed downloads: 7200000 ms is two hours. checkParameters
        /// overwrites it from the "interval" parameter, which is given in minutes.
        /// </summary>
        public static int         updateInter = 7200000;
        public ContextMenuStrip   contextMenuStrip;
        public static bool        showUpdateButton = false;
        public static bool        bUpdateRunning   = false;
        /// <summary>
        /// Parameters merged by saveParameters; every download, timed, manual or event-triggered,
        /// is started with this dictionary.
        /// </summary>
        public static StringDictionary _args = new StringDictionary();
        /// <summary>
        /// Set only by the "once" parameter; in this mode the app exits after one download decision
        /// instead of staying in the tray.
        /// </summary>
        public static bool          bRunOnce     = false;
        /// <summary>
        /// bDownload and bNoUpdate are read by Form1_FormClosed to choose exit code 0 or 100 in
        /// once mode; callDownload or beforeExit sets them.
        /// </summary>
        public static bool          bDownload    = false;
        public static bool          bNoUpdate    = false;
        /// <summary>
        /// Set when checkParameters reports a problem, which makes Form1_FormClosed exit with code
        /// 2.
        /// </summary>
        public static bool          bparamError  = false; //parametes is incompatible
        /// <summary>
        /// Set in Form1_FormClosed to end the polling loop in monitorUpdateEvent.
        /// </summary>
        private static bool         _quit        = false;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// A System.Timers timer, so its Elapsed handler runs on a thread-pool thread, not the UI
        /// thread; startTimer starts it and callDownload stops it.
        /// </summary>
        System.Timers.Timer g_time = new System.Timers.Timer();
        /// <summary>
        /// percentage and messagestr hold the latest progress sample; notifyIcon_MouseMove shows
        /// messagestr as the tooltip while a download runs.
        /// </summary>
        private static int  percentage = 1;
        private static String  messagestr = "Downloading 1%";
        public ToolStripMenuItem viewHistoryToolStripMenuItem;
        public ToolStripMenuItem exitToolStripMenuItem;
        public NotifyIcon        notifyIcon;
        public System.Windows.Forms.Timer timerExecute;
        /// <summary>
        /// Stays null if redirectLog fails; logFileClose checks for that before flushing.
        /// </summary>
        public static TextWriterTraceListener logfile = null;
        public static string exePath = Application.StartupPath;
        /// <summary>
        /// Expected download size in bytes, taken from the server reply; 0 means unknown, which
        /// makes the progress sample show 1%.
        /// </summary>
        private static long totalSize = 0;
        private ToolStripMenuItem checkUpdateToolStripMenuItem;
        /// <summary>
        /// Disposes the designer-created components, which include the tray icon, menu and execute
        /// timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                GC.SuppressFinalize(notifyIcon); // Mono leaves it out of components, and its finalizer throws at exit
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the three-item tray menu, attaches it to the tray icon and wires the click, mouse
        /// and timer handlers; timerExecute gets its interval later in startDownload.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.viewHistoryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkUpdateToolStripMenuItem = new ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.timerExecute = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.viewHistoryToolStripMenuItem,
            this.checkUpdateToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(153, 92);
            // 
            // viewHistoryToolStripMenuItem
            // 
            this.viewHistoryToolStripMenuItem.Name = "viewHistoryToolStripMenuItem";
            this.viewHistoryToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.viewHistoryToolStripMenuItem.Text = "ViewHistory";
            this.viewHistoryToolStripMenuItem.Click += new System.EventHandler(this.viewHistoryToolStripMenuItem_Click);
            // 
            // checkUpdateToolStripMenuItem
            // 
            this.checkUpdateToolStripMenuItem.Name = "checkUpdateToolStripMenuItem";
            this.checkUpdateToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.checkUpdateToolStripMenuItem.Text = "CheckUpdate";
            this.checkUpdateToolStripMenuItem.Click += new System.EventHandler(this.checkUpdateToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipText = "Version: 10.0.0.0";
            this.notifyIcon.BalloonTipTitle = "FenteLix Updater";
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Text = "Fentelix AutoUpdater";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseClick);
            this.notifyIcon.MouseMove += new System.Windows.Forms.MouseEventHandler(notifyIcon_MouseMove);
            // 
            // timerExecute
            // 
            this.timerExecute.Tick += new System.EventHandler(this.timerExecute_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "HydraDowloaderUI";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Copies each key into the shared _args, replacing existing values, so later calls can
        /// update parameters. StringDictionary stores keys in lowercase, so "clientFile" and
        /// "clientfile" count as one key.
        /// </summary>
        public void saveParameters(StringDictionary arg)
        {
            foreach (string key in arg.Keys)
            {
                if (_args.ContainsKey(key)) _args[key] = arg[key];
                else _args.Add(key, arg[key]);
            }
        }
        /// <summary>
        /// Sends Trace output to HydradownloadUILog.txt under the APSTHOME folder. Any failure,
        /// including an unset APSTHOME making Path.Combine throw, is swallowed, and logging then
        /// has no file listener.
        /// </summary>
        public void redirectLog()
        {
            // tracing redirect that can be used anywhere in the process.
            try
            {
                string paraPath = Environment.GetEnvironmentVariable("APSTHOME");
                string logPath = Path.Combine(paraPath, "HydradownloadUILog.txt");
                // Over 50 MB (52,428,800 bytes) the log is deleted and starts over; smaller logs
                // are appended to.
                if (File.Exists(logPath))
                {
                    FileInfo info = new FileInfo(logPath);
                    long length = info.Length;
                    // log file size must <50M
                    if (length > 50 * 1024 * 1024)
                    {
                        File.Delete(logPath);
                    }
                }
                // The writer opens in append mode and stays open for the life of the process;
                // logFileClose flushes and closes it.
                StreamWriter FileWriter = new StreamWriter(logPath, true);
                logfile = new TextWriterTraceListener(FileWriter);
                Trace.Listeners.Add(logfile);
            }
            catch (Exception e) { }
        }
        /// <summary>
        /// Returns true when the parameters are unusable. "clientFile" must name an existing file
        /// and "url" must be non-empty; "interval" and "once" are optional. Any exception, such as
        /// a non-numeric interval, also counts as an error.
        /// </summary>
        public bool checkParameters(StringDictionary arg)
        {
            bool bError = false;
            try
            {
                if (arg.ContainsKey("interval"))
                {
                    // Minutes to milliseconds, e.g. "30" gives 30 * 60 * 1000 = 1,800,000. The int
                    // product fits only up to 35791 minutes.
                    int inter = int.Parse(arg["interval"]);
                    updateInter = inter * 60 * 1000;
                    Program.logIt(String.Format("update interval from caller is : {0}", inter));
                }
                if (arg.ContainsKey("once"))
                {
                    bRunOnce = true;
                }
                if (arg.ContainsKey("clientFile"))
                {
                    String filePath = arg["clientFile"];
                    if (!File.Exists(filePath))
                    {
                        bError = true;
                    }
                }
                else
                {
                    bError = true;
                }
                if (arg.ContainsKey("url"))
                {
                    string url = arg["url"];
                    if (String.IsNullOrEmpty(url))
                    {
                        bError = true;
                    }
                }
                else
                {
                    bError = true;
                }
            }
            catch (Exception e)
            {
                bError = true;
            }
            return bError;
        }
        /// <summary>
        /// bShow decides whether the manual "CheckUpdate" menu item starts out visible and which
        /// branch dowload takes.
        /// </summary>
        public Form1(String[] args, bool bShow)
        {
            InitializeComponent();
            // Creating the window handle up front lets UpdateContent use InvokeRequired and Invoke
            // from worker threads even though the form is never shown.
            CreateHandle();
            showUpdateButton                   = bShow;
            checkUpdateToolStripMenuItem.Visible = bShow;
            //redirect log file
            redirectLog();
            Program.logIt(getVersionAndTime("Start"));
            StringDictionary arg = new StringDictionary();
            // InstallContext parses installer-style "-key=value" or "/key=value" arguments into
            // its Parameters dictionary.
            InstallContext cmd   = new InstallContext(null, args);
            setIcon(ICON_STATUS.ICON_IDLE);
            String str1 = String.Format("Version: {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            showBallonTips(str1, 2000);
            arg = cmd.Parameters;
            //save parameters
            saveParameters(arg);
            // On bad parameters Form1_FormClosed ends the process with exit code 2 through
            // Environment.Exit, so no download starts.
            if (checkParameters(arg))
            {
                bparamError = true;
                Form1_FormClosed(this, null);
            }
            // The first download starts at once; startDownload also arms the repeat timer.
            startDownload(_args);
            Program.logIt("Monitor ManuUpdate event begin");
            Thread th = new Thread(monitorUpdateEvent);
            th.Start();
        }
        /// <summary>
        /// Creates or opens a manual-reset named event, initially unsignaled, and checks it every 2
        /// seconds with a zero timeout. A return of 0 means another process has signaled it, so a
        /// download starts. The event stays signaled until reset, so resetDownloadevent is needed
        /// or every pass would start another download. If CreateEvent fails the thread ends without
        /// polling.
        /// </summary>
        public void monitorUpdateEvent()
        {
            try
            {
                String eventName = "manuUpdate_event";
                IntPtr hWait = win32API.CreateEvent(IntPtr.Zero, true, false, eventName);

                if (hWait != IntPtr.Zero)
                {
                    while (!_quit)
                    {
                        if (win32API.WaitForSingleObject(hWait, 0) == 0)
                        {
                            Program.logIt("ManuUpdate event has been set");
                            startDownload(_args);
                            resetDownloadevent();
                            
                        }
                        else
                        {
                            Thread.Sleep(2000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.logIt("monitorUpdateEvent exception " + ex.ToString());
            }
        }
        /// <summary>
        /// Opens a second handle to the same named event by name, resets it and closes that handle.
        /// Returns true only when ResetEvent succeeds; if the event cannot be opened it returns
        /// false.
        /// </summary>
        public bool resetDownloadevent()
        {
            bool bRet      = false;
            String eventName = "manuUpdate_event";
            try
            {
                if (!String.IsNullOrEmpty(eventName))
                {
                    IntPtr handle = win32API.OpenEvent(2031619, false, eventName);//EVENT_ALL_ACCESS
                    if (handle != IntPtr.Zero)
                    {
                        Program.logIt("ManuUpdate event has been reset");
                        bRet = win32API.ResetEvent(handle);
                        win32API.CloseHandle(handle);
                    }
                }
            }
            catch (Exception e)
            {
                Program.logIt("resetDownloadevent exception " + e.ToString());
            }
            return bRet;
        }
        private Thread downloadThread = null;
        /// <summary>
        /// The lock makes sure only one download thread runs at a time. While one is alive the call
        /// returns early and leaves the timer alone; otherwise the thread gets args as its start
        /// object and the repeat timer is restarted with the current interval.
        /// </summary>
        public void startDownload(StringDictionary args)
        {
            lock (this)
            {
                if (downloadThread != null && downloadThread.IsAlive)
                {
                    Program.logIt("There is a update running now");
                    return;
                }
                downloadThread = new Thread(dowload);
                downloadThread.Start(args);
            }
            timerExecute.Interval = updateInter;
            timerExecute.Start();
        }
        /// <summary>
        /// Runs the settings helper hidden with "-getmanualupdate" and waits for it. Its exit code
        /// is the result, or -1 if the helper is missing or fails to start. dowload treats 0 as
        /// "show the manual button" and 1 as "hide it and download".
        /// </summary>
        private int getManualUpdate()
        {
            int ret = -1;
            try
            {
                string exeName = Path.Combine(Application.StartupPath, "HydraCompanySetting.exe");
                if (File.Exists(exeName))
                {
                    Process p1 = new Process();
                    p1.StartInfo.FileName = exeName;
                    p1.StartInfo.CreateNoWindow = true;
                    p1.StartInfo.Arguments = "-getmanualupdate";
                    p1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p1.Start();
                    p1.WaitForExit();
                    ret = p1.ExitCode;
                }
            }
            catch (Exception e)
            {

            }
            return ret;
        }

        private delegate void UpdatecontextMenuCallback(bool bEnable);
		/// <summary>
		/// Called from the download thread, so menu changes are marshalled to the UI thread through
		/// Invoke when needed; exceptions are swallowed.
		/// </summary>
		private void UpdateContent(bool bEnable)
		{
            try
            {
                if (contextMenuStrip.InvokeRequired)
                {
                    UpdatecontextMenuCallback d = new UpdatecontextMenuCallback(UpdateItem);
                    this.Invoke(d, new object[] { bEnable });
                }
                else
                {
                    UpdateItem(bEnable);
                }
            }
            catch (Exception e)
            {
            }
		}

        private void UpdateItem(bool bEnable)
        {
            checkUpdateToolStripMenuItem.Visible = bEnable;
        }

        /// <summary>
        /// Used in once mode when no download runs. A "status" of "12" in FDAutoUpdate.ini counts
        /// as a download and "100" as no update, giving exit codes 0 and 100. Any other value or a
        /// read error leaves both flags clear, so the exit code is 1.
        /// </summary>
        private void beforeExit()
        {
            try
            {
                string folder = Environment.GetEnvironmentVariable("APSTHOME");
                string filename = Path.Combine(folder, "FDAutoUpdate.ini");
                operateINIFile opreate = new operateINIFile(filename);
                string status = opreate.IniReadValue("config", "status");
                if (String.Compare(status, "12") == 0)
                {
                    bDownload = true;
                }
                else if (String.Compare(status,"100") == 0)
                {
                   bNoUpdate = true;
                }

            }
            catch (Exception e)
            {
 
            }
        }
        /// <summary>
        /// Runs on the download thread. With the manual button enabled, a download runs only when
        /// FDManuUpdate.ini says "false" (set by a menu click) or the settings helper returns 1.
        /// Otherwise it runs when config.ini has no "manuUpdate" value or the helper returns 1.
        /// When it skips, once mode exits through beforeExit; otherwise the app stays in the tray.
        /// </summary>
        public void dowload(Object obj)
        {
            if (showUpdateButton)
            {
                string manuDownloadComplete = readFDManuUpdateValue();
                Program.logIt("read from FDManuUpdate.ini manuDownloadComplete is " + manuDownloadComplete);
                int manualUpdate = getManualUpdate();
                // Helper code 0 shows the manual item and 1 hides it; any other code, such as -1
                // for a missing helper, leaves the menu as it is.
                if (manualUpdate == 0)
                {
                    UpdateContent(true);
                    showUpdateButton = true;
                }
                else if (manualUpdate==1)
                {
                    UpdateContent(false);
                    showUpdateButton = false;
                }
                // Case-insensitive: "False" also triggers a download. After a success callDownload
                // writes "true" back, so the next timed run skips until the user clicks again.
                if (String.Compare(manuDownloadComplete, "false", true) == 0 || manualUpdate == 1)
                {
                    callDownload(obj);
                }
                else
                {
                    if (bRunOnce)
                    {
                        beforeExit();
                        Form1_FormClosed(this, null);
                    }
                    else
                    {
                        Program.logIt("manuDownloadComplete is true,no need to download");
                    }
                }
            }
            else
            {
                string manuUpdate = readLocalconfig();
                int manualUpdate = getManualUpdate();
                if (String.IsNullOrEmpty(manuUpdate) || manualUpdate == 1)
                {
                    callDownload(obj);
                }
                else
                {
                    if (bRunOnce)
                    {
                        beforeExit();
                        Form1_FormClosed(this, null);
                    }
                    else
                    {
                        // Only here can a tray started without the manual button switch to manual
                        // mode. After that showUpdateButton is true, so later runs take the first
                        // branch.
                        if (manualUpdate == 0)
                        {
                            UpdateContent(true);
                            showUpdateButton = true;
                            setIcon(ICON_STATUS.ICON_IDLE);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the "manuUpdate" value from config.ini, or an empty string if reading throws;
        /// empty means automatic downloads stay on.
        /// </summary>
        public String readLocalconfig()
        {
            String manuUpdate = String.Empty;
            try
            {
                string folder = Environment.GetEnvironmentVariable("APSTHOME");
                string filename = Path.Combine(folder, "config.ini");
                operateINIFile opreate = new operateINIFile(filename);
                manuUpdate = opreate.IniReadValue("config", "manuUpdate");
            }
            catch (Exception e)
            {

            }
            return manuUpdate;
        }
        /// <summary>
        /// No exception handling here: failures go to the caller, and each caller wraps the call in
        /// its own try block.
        /// </summary>
        public void setFDManuUpdateValue(String strValue)
        {
            string folder = Environment.GetEnvironmentVariable("APSTHOME");
            string filename = Path.Combine(folder, "FDManuUpdate.ini");
            operateINIFile opreate = new operateINIFile(filename);
            opreate.IniWriteValue("download", "manuDownloadComplete", strValue);
            
        }

        /// <summary>
        /// When FDManuUpdate.ini does not exist it is created with "true" and "true" is returned,
        /// so a first run in manual mode does not download until asked. On an exception the empty
        /// string is returned, which dowload does not treat as "false".
        /// </summary>
        public String readFDManuUpdateValue()
        {
            String ret = String.Empty;
            try
            {
                string folder = Environment.GetEnvironmentVariable("APSTHOME");
                string filename = Path.Combine(folder, "FDManuUpdate.ini");
                if (File.Exists(filename))
                {
                    operateINIFile opreate = new operateINIFile(filename);
                    ret = opreate.IniReadValue("download", "manuDownloadComplete");
                }
                else
                {
                    Program.logIt(String.Format("{0} is not exist, need to create it as manuDownloadComplete is true", filename));
                    setFDManuUpdateValue("true");
                    ret = "true";
                }
            }
            catch (Exception e)
            {
                Program.logIt("readsetFDManuUpdateValue exception " + e.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Menu items are disabled, the icon and running flag are set, the size is estimated and
        /// progress sampling starts, all before the downloader process launches. Then it waits for
        /// that process to exit. The running flag and menu are restored after the try block, so
        /// they recover even when launching throws.
        /// </summary>
        public void callDownload(Object obj)
        {
            StringDictionary args = (StringDictionary)obj;
            int iReturnCode       = -1;
            try
            {
                disableMenuItem();
                setIcon(ICON_STATUS.ICON_DOWNLOADING);
                bUpdateRunning = true;
                String str1    = String.Format("Version:{0}, Downloading", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                showBallonTips(str1, 1000);

                // Returns 0 when the server call or JSON parsing fails, so progress then shows 1%
                // for the whole run.
                totalSize = getTotalSize(args["url"], args["clientFile"]);
                Program.logIt(String.Format("Get need to download size {0}", totalSize)); 

                startTimer();
                StringBuilder sbArg  = new StringBuilder();           
                foreach(String argKey in args.Keys)
                {
                    String argValue = args[argKey] == null ? args[argKey] : args[argKey].Replace("\"", "\\\"");
                    String valuearg = String.Format("-{0}=\"{1}\"", argKey, argValue);
                    sbArg.Append(valuearg);
                    sbArg.Append(" ");
                }
                string exeName = Path.Combine(Application.StartupPath, "HydraDownloader.exe");
                Process p1 = new Process();
                p1.StartInfo.FileName = exeName;
                p1.StartInfo.CreateNoWindow = true;
                p1.StartInfo.Arguments = sbArg.ToString();
                p1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p1.Start();
                p1.WaitForExit();
                iReturnCode = p1.ExitCode;
				// Exit code 0 means files were downloaded, 100 means nothing new, and anything
				// else is a failure. These map to the same once-mode exit codes in
				// Form1_FormClosed.
				if (iReturnCode == 0)
				{
					bDownload = true;
                    setIcon(ICON_STATUS.ICON_DOWNLOADED);
					String str2 = String.Format("Version:{0}, Download complete", Assembly.GetExecutingAssembly().GetName().Version.ToString());
					showBallonTips(str2, 10000);
					// Marks the manual request as done so later timed runs skip the download until
					// the next menu click.
					if (showUpdateButton)
					{
						setFDManuUpdateValue("true");
					}
				}
				else if (iReturnCode == 100)
				{
					bNoUpdate = true;
					setIcon(ICON_STATUS.ICON_NOUPDATE);
					String str2 = String.Format("Version:{0}, No update", Assembly.GetExecutingAssembly().GetName().Version.ToString());
					showBallonTips(str2, 10000);
					Program.logIt(String.Format("No update return code: {0}\n", iReturnCode));
					if (showUpdateButton)
					{
						// In manual mode the icon goes back to idle instead of staying on the
						// no-update icon.
						setIcon(ICON_STATUS.ICON_IDLE);
						setFDManuUpdateValue("true");
					}
				}
				else
				{
					setIcon(ICON_STATUS.ICON_DOWNLOADFAIL);
					String str2 = String.Format("Version:{0}, Download fail", Assembly.GetExecutingAssembly().GetName().Version.ToString());
					showBallonTips(str2, 10000);
					Program.logIt(String.Format("download fail return code: {0}\n", iReturnCode));
				}
            }
            catch (Exception e)
            {
                Program.logIt("call hydraDownloader.exe exception " + e.ToString());
                iReturnCode = -1;
            }
            // Stops the 20-second progress sampler whatever the outcome, so it does not keep
            // running between downloads.
            g_time.Stop();
            enableMenuItem();
            bUpdateRunning = false;
            // In once mode the process ends here with the exit code chosen from bDownload and
            // bNoUpdate.
            if (bRunOnce)
            {
                Form1_FormClosed(this, null);
            }
        }
        /// <summary>
        /// Opens the history file with its associated program. If the file does not exist it is
        /// only created empty, so the next click opens it. Errors are ignored.
        /// </summary>
        private void viewHistoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                string folder = Environment.GetEnvironmentVariable("APSTHOME");
                string historyFile = Path.Combine(folder, "FDAutoUpdaterHistory.txt");
                if (File.Exists(historyFile))
                {
                    Process.Start(historyFile);
                }
                else
                {
                    using (StreamWriter FileWriter = new StreamWriter(historyFile, true))
                    {
                        FileWriter.Close();
                    }
                }
            }
            catch (Exception h)
            {
            }
        }

        /// <summary>
        /// Sets the title and text on each call, so a later left click on the icon shows the most
        /// recent message again.
        /// </summary>
        public void showBallonTips(String Message, int timeout)
        {
            try
            {
                notifyIcon.BalloonTipTitle = "Fentelix Autoupdater";
                notifyIcon.BalloonTipIcon = ToolTipIcon.None;
                notifyIcon.BalloonTipText = Message;
                notifyIcon.Visible = true;
                notifyIcon.ShowBalloonTip(timeout);
            }
            catch(Exception e)
            {
                Program.logIt("showBallonTips() failed with " + e);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Form1_FormClosed(this, null);
        }

        /// <summary>
        /// Chooses the process exit code from the shared flags. In once mode it is 0 after a
        /// download, 100 for no update and 1 otherwise; a parameter error gives 2; an interactive
        /// exit kills the downloader and gives 0. It is called directly from the constructor, menu
        /// handler and download thread, and Environment.Exit ends every thread.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // Close Control
                Program.logIt("object is " + sender);
                Program.logIt("application receive close message");
                setIcon(ICON_STATUS.ICON_IDLE);
                enableMenuItem();
                timerExecute.Stop();
                this.Dispose();
                // Stops the event-polling loop; Environment.Exit below ends the process in every
                // branch anyway.
                _quit = true;
                if (bRunOnce && !bparamError)
                {
                    if (bDownload)
                    {
                        logFileClose("fdhydradownloaderui exit download successfully");
                        if (showUpdateButton)
                        {
                            // Clears any pending manual request on a successful exit so the next
                            // start does not download again.
                            setFDManuUpdateValue("true");
                        }
                        System.Environment.Exit(0);
                    }
                    else if (bNoUpdate)
                    {
                        logFileClose("fdhydradownloaderui exit No update");
                        if (showUpdateButton)
                        {
                            setFDManuUpdateValue("true");
                        }
                        System.Environment.Exit(100);
                    }
                    else
                    {
                        logFileClose("fdhydradownloaderui exit download fail");
                        System.Environment.Exit(1);
                    }
                }
                else if (bparamError)
                {
                    logFileClose("fdhydradownloaderui exit parameters error");
                    System.Environment.Exit(2);
                }
                else
                {
                    //UI exit, kill the downloader
                    kill_process("HydraDownloader.exe");
                    logFileClose("fdhydradownloaderui exit");
                    System.Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Program.logIt("Form1_FormClosed exception " + ex.ToString());
            }
            

        }


        /// <summary>
        /// Writes a final timestamped line and a separator, then flushes and closes the file
        /// listener so the last lines reach disk before Environment.Exit.
        /// </summary>
        private static void logFileClose(String strTemp)
        {
            Program.logIt(getVersionAndTime(strTemp));
            Program.logIt("***********************************************************************************************\n");
            if(logfile != null)
            {
                logfile.Flush();
                logfile.Close();
            }
        }
        /// <summary>
        /// The manual item is changed only when it is in use, so a hidden item is never re-enabled
        /// by mistake; enableMenuItem follows the same rule.
        /// </summary>
        private void disableMenuItem()
        {
            viewHistoryToolStripMenuItem.Enabled = false;
            exitToolStripMenuItem.Enabled        = false;
            if (showUpdateButton)
            {
                checkUpdateToolStripMenuItem.Enabled = false;
            }
        }
        private void enableMenuItem()
        {
            viewHistoryToolStripMenuItem.Enabled = true;
            exitToolStripMenuItem.Enabled        = true;
            if (showUpdateButton)
            {
                checkUpdateToolStripMenuItem.Enabled = true;
            }
        }
        /// <summary>
        /// Runs on the UI thread every updateInter milliseconds. It skips while a download is
        /// flagged as running; startDownload also checks the thread itself.
        /// </summary>
        private void timerExecute_Tick(object sender, EventArgs e)
        {
            Program.logIt("System auto execute the server update");
            if (!bUpdateRunning)
            {
                startDownload(_args);
            }
            else
            {
                Program.logIt("There is a update running now");
            }

        }

        /// <summary>
        /// Loads a new Icon from the "icon" folder under the startup path. A missing or bad file
        /// throws, which is logged, and the previous icon stays.
        /// </summary>
        private void setIcon(ICON_STATUS index)
        {
            try
            {
                switch (index)
                {
                    case ICON_STATUS.ICON_IDLE:
                        {
                            string ico = Path.Combine(exePath, "icon", "idle.ico");
                            notifyIcon.Icon = new System.Drawing.Icon(ico);
                        }
                        break;
                    case ICON_STATUS.ICON_DOWNLOADING:
                        {
                            string ico = Path.Combine(exePath, "icon", "downloading.ico");
                            notifyIcon.Icon = new System.Drawing.Icon(ico);
                        }
                        break;
                    case ICON_STATUS.ICON_DOWNLOADED:
                        {
                            string ico = Path.Combine(exePath, "icon", "downloaded.ico");
                            notifyIcon.Icon = new System.Drawing.Icon(ico);
                        }
                        break;
                    case ICON_STATUS.ICON_NOUPDATE:
                        {
                            string ico = Path.Combine(exePath, "icon", "Noupdate.ico");
                            notifyIcon.Icon = new System.Drawing.Icon(ico);
                        }
                        break;
                    case ICON_STATUS.ICON_DOWNLOADFAIL:
                        {
                            string ico = Path.Combine(exePath, "icon", "downloaderror.ico");
                            notifyIcon.Icon = new System.Drawing.Icon(ico);
                        }
                        break;
                    default:
                        {
                            string ico = Path.Combine(exePath, "icon", "idle.ico");
                            notifyIcon.Icon = new System.Drawing.Icon(ico);
                        }
                        break;
                }
            }
            catch(Exception e)
            {
                Program.logIt("set icon exception " + e.ToString());
            }
        }

        private void startTimer()
        {
            g_time.AutoReset = true;
            // Removing the handler before adding it keeps exactly one subscription, even though
            // startTimer runs once per download on the same timer.
            g_time.Elapsed -= updateDownloadPercentage;
            g_time.Elapsed += updateDownloadPercentage;
            g_time.Interval = 20 * 1000; // 20seconds
            g_time.Start();

        }

        /// <summary>
        /// Progress is the byte count in the DownloadTemp folder compared with the expected total,
        /// e.g. 30 MB of 120 MB gives 30 * 100 / 120 = 25. A result of 0, including an unknown
        /// total, is shown as 1, and values above 100 are capped. The multiply is done in long, so
        /// large sizes do not overflow.
        /// </summary>
        public void updateDownloadPercentage(object sender, System.Timers.ElapsedEventArgs e)
        {
            String DownloadTemp = Path.Combine(exePath, "DownloadTemp");
            long ndSize = CalculateFolderSize(DownloadTemp);
            Program.logIt(String.Format("get DownloadTemp size {0},need download size {1}", ndSize, totalSize));  
            percentage = totalSize > 0 ? (int)(ndSize  * 100 / totalSize) : 0;
            Program.logIt(String.Format("current download percentage {0}", percentage));  

            if (percentage == 0)
            {
                percentage = 1; //default
            }
            if (percentage > 100)
            {
                percentage = 100;
            }
            messagestr = String.Format("Downloading {0}%", percentage);

        }
        /// <summary>
        /// Sums file sizes recursively. The File.Exists check and Refresh cover files that appear
        /// or vanish while the downloader writes. If access is denied or a path is unsupported, it
        /// returns whatever was summed before the exception, and a missing folder counts as 0.
        /// </summary>
        long CalculateFolderSize(string folder)
        {
            long folderSize = 0;
            try
            {

                if (!Directory.Exists(folder))
                    return folderSize;
                else
                {
                    try
                    {
                        foreach (string file in Directory.GetFiles(folder))
                        {
                            if (File.Exists(file))
                            {
                                FileInfo finfo = new FileInfo(file);
                                finfo.Refresh();
                                folderSize += finfo.Length;
                            }
                        }

                        foreach (string dir in Directory.GetDirectories(folder))
                            folderSize += CalculateFolderSize(dir);
                    }
                    catch (NotSupportedException e)
                    {

                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {

            }

            return folderSize;
        }
        /// <summary>
        /// Recursive size using DirectoryInfo enumeration. It has no exception handling, so any
        /// access error goes to the caller.
        /// </summary>
        static long DirectorySize(DirectoryInfo dInfo, bool includeSubDir)
        {
            // Enumerate all the files
            dInfo.Refresh();
            long totalSize = dInfo.EnumerateFiles().Sum(file => file.Length);

            // If Subdirectories are to be included
            if (includeSubDir)
            {
                // Enumerate all sub-directories
                totalSize += dInfo.EnumerateDirectories().Sum(dir => DirectorySize(dir, true));
            }
            return totalSize;
        }

        /// <summary>
        /// Posts the client file to the server and sums the "size" of each entry in the "filelist"
        /// array of five known sections. For example, framework sizes 100 and 200 plus a driver
        /// size of 50 give 350. Missing sections and entries without "size" are skipped. On a parse
        /// error the partial sum is logged and returned.
        /// </summary>
        private long getTotalSize(string url, string filepath)
        {
            long totalSize = 0;
            try
            {
                string ret = WebRequestStartPostFile(url, filepath);
                if (!String.IsNullOrEmpty(ret))
                {
                    JObject jsonObj = (JObject)JsonConvert.DeserializeObject(ret);
                    string[] aryStr = new string[] { "framework","phonedll","driver","firmware","deviceprofile"};
                    for(int i=0;i<aryStr.Length;i++)
                    {
                        string jsonkey = aryStr[i];
                        if (jsonObj[jsonkey] != null && jsonObj[jsonkey]["filelist"] != null)
                        {
                            JArray jsonArray = (JArray)jsonObj[jsonkey]["filelist"];

                            foreach (JObject item in jsonArray)
                            {
                                if (item["size"] != null)
                                {
                                    long size = (long)item["size"];
                                    totalSize += size;
                                }
     
                            }
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                Program.logIt("getTotalSize exception " + e.ToString());
            }
            return totalSize;
        }
        /// <summary>
        /// Posts the whole client file as the request body and returns the response text. It
        /// returns null for an empty reply or any failure, including a timeout after 60 seconds.
        /// </summary>
        public string WebRequestStartPostFile(string url, string filePath)
        {
            try
            {
                //check url is https or not
                if (url.ToLower().StartsWith("https"))
                {
                    // Enables TLS 1.0 to 1.2 for the whole process before the first HTTPS request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }

                Uri uri = new Uri(new Uri(url), "update/");
                Program.logIt("WebRequestStartPostFile, starting to post the file with url " + uri + " and filepath " + filePath);
                // Turning off Expect: 100-continue makes the body go out immediately instead of
                // waiting for an interim server reply.
                ServicePointManager.Expect100Continue = false;
                //here we command the webRequest to post the xml
                var request = WebRequest.Create(uri);
                request.Timeout = 60000;
                request.Method = "POST";
                byte[] bytearray = File.ReadAllBytes(filePath);

                request.ContentLength = bytearray.Length;
                Stream datastream = request.GetRequestStream();
                datastream.Write(bytearray, 0, bytearray.Length);
                datastream.Close();

                string Response = string.Empty;
                HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
                using (StreamReader sw = new StreamReader(httpResponse.GetResponseStream()))
                {
                    Response = sw.ReadToEnd();
                    sw.Close();
                }
                if (!String.IsNullOrEmpty(Response))
                {
                    return Response;
                }
                else
                {
                    return null;
                }


            }
            catch (Exception e)
            {
                Program.logIt(" WebRequestStartPostFile failed with " + e.ToString());
                return null;
            }


        }

        /// <summary>
        /// Compares process names without extension and ignoring case. Only the first matching
        /// process is killed; errors are logged.
        /// </summary>
        public void kill_process(string ProcessName)
        {

            try
            {
                ProcessName = Path.GetFileNameWithoutExtension(ProcessName);
                Process[] MyProcesses = Process.GetProcesses();
                foreach (Process process in MyProcesses)
                    if (process.ProcessName.ToLower().Equals(ProcessName.ToLower()))
                    {
                        process.Kill();
                        break;
                    }


            }
            catch (Exception e)
            {
                Program.logIt(" kill_process failed with " + e);
            }


        }
        /// <summary>
        /// Builds a log line with the local time as yyyy/MM/dd  HH:mm:ss and the assembly version.
        /// </summary>
        private static string getVersionAndTime(String str)
        {
            string version = String.Empty;
            string ReplicatorVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            DateTime now = DateTime.Now;
            version = String.Format("{0} on {1} version is: {2}", str, now.ToString("yyyy/MM/dd  HH:mm:ss"), ReplicatorVersion);
            return version;
        }

        /// <summary>
        /// A left click shows the last balloon message again for 15 seconds.
        /// </summary>
        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                NotifyIcon n = (NotifyIcon)sender;
                n.ShowBalloonTip(15000);
            }

        }



        /// <summary>
        /// Runs on the UI thread and blocks while the login checker and optional deploy helper run.
        /// If the checker returns 0, the profile deploy runs when config.ini enables it. Then the
        /// manual flag is set to "false" so dowload will not skip, and a download starts. Any other
        /// code only logs.
        /// </summary>
        private void checkUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                disableMenuItem();
                //check if download is allowed or not
                int check = callCheckDownloadLogin();
                if (check == 0)
                {
                    //call cmd to copy 
                    string folder = Environment.GetEnvironmentVariable("APSTHOME");
                    string filename = Path.Combine(folder, "config.ini");
                    operateINIFile opreate = new operateINIFile(filename);
                    string downloadProfileFlag = opreate.IniReadValue("FdFunctionTest", "downloadProfile");
                    if (String.Compare(downloadProfileFlag, "true", true) == 0)
                    {
                        CallFdFunctionTestAppDeploy();
                    }
                    else
                    {
                        Program.logIt("downloadProfile feature is false");
                    }


                    if (showUpdateButton)
                    {
                        setFDManuUpdateValue("false");
                    }
                    startDownload(_args);
                }
                else
                {
                    Program.logIt("checkUpdate login fail");
                }
                enableMenuItem();
            }
            catch (Exception h)
            {

                Program.logIt("checkUpdateToolStripMenuItem_Click exception " + h.ToString());
            }

        }
        /// <summary>
        /// Runs the deploy helper hidden with "forcecopy" and returns its exit code, or -1 if it is
        /// missing or fails to launch. The menu handler ignores the result.
        /// </summary>
        public static int CallFdFunctionTestAppDeploy()
        {
            int iReturnCode = -1;
            try
            {
                Program.logIt("CallFdFunctionTestAppDeploy ++ ");
                String fdexe = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "FdFunctionTestAppDeploy.exe");
                if (System.IO.File.Exists(fdexe))
                {
                	Process p1 = new Process();
                    p1.StartInfo.FileName = fdexe;
                    p1.StartInfo.CreateNoWindow = true;
                    p1.StartInfo.Arguments = "forcecopy";
                    p1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p1.StartInfo.UseShellExecute = false;
                    p1.Start();
                    p1.WaitForExit();
                    iReturnCode = p1.ExitCode;
                }
                else
                {
                    Program.logIt("missing CallFdFunctionTestAppDeploy.exe");
                    iReturnCode = -1;
                }

            }
            catch (Exception ex)
            {
                Program.logIt(String.Format("CallFdFunctionTestAppDeploy exception {0}", ex.ToString()));
                iReturnCode = -1;
            }
            Program.logIt(String.Format("CallFdFunctionTestAppDeploy file -- return code={0} \n", iReturnCode));

            return iReturnCode;
        }

        /// <summary>
        /// Starts the login checker with default settings and waits for it. Returns its exit code,
        /// or -1 if it cannot start; only 0 lets a manual download proceed.
        /// </summary>
        private int callCheckDownloadLogin()
        {
            int iret = -1;
            int retVal = -1;
            try
            {
                String fdexe = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "CheckDownloadLogin.exe");
                Process p1 = new Process();
                p1.StartInfo.FileName = fdexe;
                p1.Start();
                p1.WaitForExit();
                iret = p1.ExitCode;
                if (iret == 0)
                {
                     retVal = 0;
                }
                else
                {
                     retVal = iret;
                }
            }
            catch (Exception)
            {
            }
            return retVal;
        }
		/// <summary>
		/// While a download runs, hovering shows the latest progress text from
		/// updateDownloadPercentage; otherwise it shows the fixed name.
		/// </summary>
		private void notifyIcon_MouseMove(object sender, MouseEventArgs e)
		{
			if (bUpdateRunning)
			{
				notifyIcon.Text = messagestr;
			}
			else
			{
				notifyIcon.Text = "Fentelix AutoUpdater";
			}
		}
    }
}
