/*
 * Runs a Windows service whose timer polls server settings and, when archiving is enabled, starts
 * two archive operations once each at their configured hour and minute. Each tick goes through
 * OnTimerElapsed under a lock. There the setting strings are parsed into Time objects on first
 * use, and MoveCloseItemsToArchiveFolder and MoveToArchiveDB compare the clock against them. About
 * hourly the settings cache is cleared and both Time objects are dropped, so changed run times are
 * read again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace SelraNia.ArchiveService
{
    public class ArchiveService : ServiceBase
    {
        /// <summary>
        /// Null means not yet read from settings, or dropped by the hourly cache reset.
        /// </summary>
        Time MoveToArchiveDBTime = null;
        Time MoveCloseItemsToArchiveFolderTime = null;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first matching minute passes the one-minute gap
        /// check.
        /// </summary>
        DateTime MoveToArchiveDBLastRun;
        DateTime MoveCloseItemsToArchiveFolderLastRun;
        private System.ComponentModel.IContainer components = null;
        private System.Timers.Timer timer;

        public ArchiveService()
        {
            InitializeComponent();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            SelraNia.Common.Logging.Log.ServerLog.Error("CurrentDomain_UnhandledException", (Exception)e.ExceptionObject);
        }

        static void Main(string[] args)
        {
            // With a DEBUG argument the service runs as a plain process: OnStart is called
            // directly and the main thread sleeps forever while timer ticks do the work.
            if (args != null && args.Contains("DEBUG"))
            {
                var service = new ArchiveService();
                service.OnStart(null);
                System.Threading.Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                ServiceBase.Run(new ArchiveService());
            }
        }

       
        /// <summary>
        /// Set at construction, so the first cache reset comes just over an hour after the service
        /// starts.
        /// </summary>
        private DateTime LastResetCache { get; set; } = DateTime.Now;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap; this
        /// lock lets one tick at a time read and update the shared times.
        /// </summary>
        object locker = new object();
        protected override void OnStart(string[] args)
        {
            SelraNia.Common.Logging.Log.ServerLog.Info("ArchiveService Start");
            // Interval is never set, so the timer ticks at the library default; runs are gated by
            // minute matching, not by the tick period.
            timer.Enabled = true;
            base.OnStart(args);
        }


        void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            OnTimerElapsed();
        }

        void OnTimerElapsed()
        {
            try
            {
                lock (locker)
                {
                    DateTime now = DateTime.Now;
                    if (SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false))
                    {
                        if (MoveCloseItemsToArchiveFolderTime == null)
                        {
                            // An empty or missing setting gives a Time with Hour and Minute -1,
                            // which IsValid rejects, so the step is skipped until a reset re-reads
                            // it.
                            string timeStr = SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("AutoArchiveRunTime", "");
                            MoveCloseItemsToArchiveFolderTime = new Time(timeStr);
                        }
                        MoveCloseItemsToArchiveFolder(now);

                        if (MoveToArchiveDBTime == null)
                        {
                            string timeStr = SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("ArchiveTime", "");
                            MoveToArchiveDBTime = new Time(timeStr);
                        }
                        MoveToArchiveDB(now);
                    }
                    // Strictly more than one hour, whether archiving is on or off.
                    if ((now - LastResetCache).TotalHours > 1)
                    {
                        SelraNia.Common.Logging.Log.ServerLog.Info("Clear cache");
                        SelraNia.Server.Data.Dashboard.SettingsModal.Modal.Clear();
                        LastResetCache = now;
                        // Nulling both Time objects after Clear makes the next enabled tick read
                        // the run times afresh.
                        MoveToArchiveDBTime = null;
                        MoveCloseItemsToArchiveFolderTime = null;
                    }
                }
            }
            catch (Exception err)
            {
                SelraNia.Common.Logging.Log.ServerLog.Error("Error in ArchiveService.OnTimerElapsed", err);
            }
        }

        /// <summary>
        /// With ArchiveTime "02:30", MoveToArchive runs on the first tick in 02:30 and stores that
        /// time; later ticks that minute are under a minute apart and skip.
        /// </summary>
        void MoveToArchiveDB(DateTime dateTime)
        {
            if (MoveToArchiveDBTime.IsValid())
            {
                // Compares hour and minute only; the last run's time keeps it to one run in the
                // configured minute.
                if (dateTime.Hour == MoveToArchiveDBTime.Hour && dateTime.Minute == MoveToArchiveDBTime.Minute && (dateTime - MoveToArchiveDBLastRun).TotalMinutes >= 1)
                {
                    SelraNia.Server.Archive.ArchiveLogic.Modal.MoveToArchive();
                    MoveToArchiveDBLastRun = dateTime;
                }
            }
        }

        /// <summary>
        /// Same gate as MoveToArchiveDB with its own Time and last-run field, so both can fire on
        /// one tick if set to the same minute.
        /// </summary>
        void MoveCloseItemsToArchiveFolder(DateTime dateTime)
        {
            if (MoveCloseItemsToArchiveFolderTime.IsValid())
            {
                if (dateTime.Hour == MoveCloseItemsToArchiveFolderTime.Hour && dateTime.Minute == MoveCloseItemsToArchiveFolderTime.Minute && (dateTime - MoveCloseItemsToArchiveFolderLastRun).TotalMinutes >= 1)
                {
                    SelraNia.Server.Archive.ArchiveLogic.Modal.MoveCloseItemsToArchiveFolder();
                    MoveCloseItemsToArchiveFolderLastRun = dateTime;
                }
            }
        }

 
        class Time
        {
            public int Hour { get; set; } = -1;
            public int Minute { get; set; } = -1;

            public Time(string timeStr)
            {
                if (!string.IsNullOrWhiteSpace(timeStr))
                {
                    var splitTime = timeStr.Split(new string[] { ":" }, StringSplitOptions.None);
                    // Exactly two parts are needed: "02:30" gives Hour 2 and Minute 30, while
                    // "02:30:00" or "0230" leaves both at -1.
                    if (splitTime.Length == 2)
                    {
                        int hour = -1;
                        int minute = -1;
                        // A part that is not a whole number leaves both fields at -1.
                        if (int.TryParse(splitTime[0], out hour) && int.TryParse(splitTime[1], out minute))
                        {
                            Hour = hour;
                            Minute = minute;
                        }
                    }
                }
            }

            public bool IsValid()
            {
                return Hour != -1 && Minute != -1;
            }
        }

        protected override void OnStop()
        {
            SelraNia.Common.Logging.Log.ServerLog.Info("ArchiveService Stop");
            // Stopping ends further Elapsed events; a tick already running can still finish its
            // locked work.
            timer.Enabled = false;
            timer.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.timer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
            // 
            // ArchiveService
            // 
            this.ServiceName = "ArchiveService";
            ((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();

        }
    }
}
