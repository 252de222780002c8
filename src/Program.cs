/*
 * Allows one running copy of the UI by probing for and then creating a named mutex, exiting with
 * code 100000 if it already exists. It then reads the manuUpdate flag from config.ini in the
 * APSTHOME directory, builds Form1 with the arguments and that flag, and runs a formless message
 * loop.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace HydraDownloaderUI
{
    static class Program
    {

        #region Logger 
        /// <summary>
        /// Any exception from tracing is swallowed, so logging never disrupts the caller.
        /// </summary>
        public static void logIt(String s)
        {
            try
            {
                String text = String.Format("[HydraDownloaderUI]: {0}", s);
                Trace.WriteLine(text);
            }
            catch (Exception e)
            {
            }
        }
        #endregion

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            String strMutexName = "fd_hydradownloaderUI_72313";
            bool found = false;
            try
            {
                _m = Mutex.OpenExisting(strMutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Only this exception marks the mutex as absent; a successful open or any other
                // exception leaves found false and exits below.
                found = true;
            }
            catch (Exception ex)
            {
            }

            if (!found)
            {
                logIt("There is hydraDownloaderUI is running now");
                Environment.Exit(100000);
            }
            
            // createdNew re-checks, covering an instance that creates the mutex after the probe.
            _m = new System.Threading.Mutex(true, strMutexName, out found);
            if (!found)
            {
                logIt("There is hydraDownloaderUI is running now");
                Environment.Exit(100000);
            }

            //read manuUpdate value from config.ini
            String strIniFilePath = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "config.ini");
            operateINIFile manuUpdateIni = new operateINIFile(strIniFilePath);
            String manuUpdateValue = manuUpdateIni.IniReadValue("config", "manuUpdate");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool isManu = false;
            if (String.IsNullOrEmpty(manuUpdateValue))
            {
                isManu = false;
            }
            else
            {
                logIt("manuUpdate value is: " + manuUpdateValue);
                // Case-insensitive, so "TRUE" enables manual update; other non-empty values keep
                // it false.
                if (String.Compare(manuUpdateValue, "true", true) == 0)
                {
                    isManu = true;
                }
            }
            Form1 MainForm = new Form1(args, isManu);
            // Without a form argument the loop runs until Application.Exit or ExitThread is
            // called.
            Application.Run();
        }

        private static System.Threading.Mutex _m = null;
    }
}
