/*
 * Shows a countdown page that, unless cancelled, starts an unattended backup and then closes the
 * program. The constructor loads the backup settings from the registry into Class_References with
 * defaults, and for SQL backups also the credentials and instance; a missing instance flags an
 * error that is handled when the page loads. A one-second timer counts down from five, then starts
 * either a background SQL thread or the Access backup. Class_Backup's done event arms a
 * three-second timer that raises Event_Close unless Cancel_close was set.
 */
using System;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZalvoZa
{
    public partial class Page_AutoRun : Page
    {
        /// <summary>
        /// Read-only handle; when the page is built by MainWindow, the key already exists because
        /// MainWindow's writable field initializer creates it.
        /// </summary>
        private RegistryKey Reg_Get = Registry.CurrentUser.OpenSubKey(@"Software\SC_Modules\SC_SW3SQLBackup");
 
        /// <summary>
        /// Both timers raise Elapsed on thread-pool threads, so their handlers change the UI
        /// through Dispatcher.Invoke.
        /// </summary>
        private System.Timers.Timer Timer_StartAutoRun = new System.Timers.Timer();
        private System.Timers.Timer Timer_StartClose = new System.Timers.Timer();
        public static Thread t_StartSQLBackup;

        /// <summary>
        /// Seconds left in the countdown; five one-second ticks bring it to zero.
        /// </summary>
        int counter = 5;
        bool isError = false;
      
        public static event EventHandler Event_Close;
        public static event EventHandler Event_CancelRun;
        
        public Page_AutoRun()
        {
            InitializeComponent();

            // Only Access or SQL are accepted; a missing or other value leaves the static as it
            // was, and a null type later takes the Access path because it is not SQL.
            if (Reg_Get.GetValue("BackupDBtype") == null)//does not exist
            {
            }
            else
            {
                string bty = Convert.ToString(Reg_Get.GetValue("BackupDBtype"));

                if (bty == "Access")
                {
                    Class_References.BackupDBtype = "Access";
                }
                else if (bty == "SQL")
                {
                    Class_References.BackupDBtype = "SQL";
                }
            }

            if (Reg_Get.GetValue("BackupSets") == null)//does not exist
            {
                Class_References.BackupSets = "4";
            }
            else
            {
                Class_References.BackupSets = Convert.ToString(Reg_Get.GetValue("BackupSets"));
            }

            if (Reg_Get.GetValue("BackupMonths") == null)//does not exist
            {
                Class_References.BackupMonths = "4";
            }
            else
            {
                Class_References.BackupMonths = Convert.ToString(Reg_Get.GetValue("BackupMonths"));
            }

            if (Reg_Get.GetValue("BackupLocation") == null)//does not exist
            {
                Class_References.BackupLocation = @"c:\softwin3\backup";
            }
            else
            {
                Class_References.BackupLocation = Convert.ToString(Reg_Get.GetValue("BackupLocation"));
            }

            if (Class_References.BackupDBtype == "SQL")
            {
                initialize_SQL();
            }

            // Cleared for each new page so that an earlier cancel does not block the automatic
            // close.
            Class_References.Cancel_close = false;
            Class_Backup.Event_BackupDone += new EventHandler(Backup_Done);

            Timer_StartAutoRun.Interval = 1000;
            Timer_StartAutoRun.Elapsed += Timer_StartAutoRun_Tick;

            Timer_StartClose.Interval = 3000;
            Timer_StartClose.Elapsed += Timer_StartClose_Tick;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The error is acted on here rather than in the constructor, because MainWindow
            // assigns this page to PageFrame.Content after the constructor returns, which would
            // overwrite the Page_Main set by the cancel handler.
            if (isError)
            {
                isError = false;
                // Setting Cancel_close keeps a close timer started by a later Backup_Done from
                // closing the program.
                Class_References.Cancel_close = true;
                Event_CancelRun.Invoke(); //back to Page_Main
            }
            else
            {
                Timer_StartAutoRun.Start();
            }
        }

        public void initialize_SQL() 
        {
            //Check credentials
            if (Reg_Get.GetValue("uid") == null)//does not exist
            {
                // The fallback login and password apply only when the registry holds none.
                Class_References.Instance_Login = "backup_user";
            }
            else
            {
                Class_References.Instance_Login = Convert.ToString(Reg_Get.GetValue("uid"));
            }

            if (Reg_Get.GetValue("pw") == null)//does not exist
            {
                Class_References.Instance_PW = "<SQL_PASSWORD>";
            }
            else
            {
                Class_References.Instance_PW = Convert.ToString(Reg_Get.GetValue("pw"));
            }

            //check SQL instance
            if (Reg_Get.GetValue("SQLInstance") == null)//does not exist
            {
                // The instance has no default, so the backup cannot go ahead; isError makes
                // Page_Loaded return to the manual page.
                MessageBox.Show("SQL Instance Error\n" +
                "Please make sure SQL configuration is correct", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                isError = true;
            }
            else
            {
                Class_References.SQLinstance = Convert.ToString(Reg_Get.GetValue("SQLInstance"));
            }
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Timer_StartAutoRun.Stop();
            Class_References.Cancel_close = true;
            Event_CancelRun.Invoke(); //back to Page_Main
        }

        private void Timer_StartAutoRun_Tick(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // Invoke is synchronous, so the check below sees the decremented counter: 5
                // becomes 4, 3, 2, 1, 0, and the fifth tick starts the backup.
                counter--;
                lbl_Timecount.Content = counter.ToString();
            }, DispatcherPriority.Background);
       
            if (counter <= 0)
            {
                Timer_StartAutoRun.Stop();
                if (Class_References.BackupDBtype == "SQL")
                {
                    // The SQL backup runs on its own background thread, which does not keep the
                    // process alive; the Access backup runs on this timer thread and finishes
                    // before the busy display appears.
                    t_StartSQLBackup = new Thread(Class_Backup.Start_SQL_Connection);
                    t_StartSQLBackup.IsBackground = true;
                    t_StartSQLBackup.Start(); //start thread for SQL backup
                }
                else
                {
                    Class_Backup.Access_Backup();
                }

                Dispatcher.Invoke(() =>
                {
                    StackP_Cancel.Visibility = Visibility.Collapsed;
                    PBar.IsIndeterminate = true;
                    lbl_busy1.Content = "Backup operation in progress";
                    lbl_busy2.Content = "Please Wait!";
                }, DispatcherPriority.Background);
            }
        }

        private void Backup_Done() //occurs when backup completed, called from Class_Backup
        {
            // UI updates are marshalled because this handler can be raised from a thread other
            // than the UI thread.
            Dispatcher.Invoke(() =>
            {
                Cursor = Cursors.Arrow;
                PBar.IsIndeterminate = false;
                lbl_busy1.Content = "Backup operation completed successfully";
                lbl_busy2.Content = "Program will terminate automatically";
            }, DispatcherPriority.Background);
           
            // The close timer's first tick comes three seconds after completion.
            Timer_StartClose.Start();
        }

        private void Timer_StartClose_Tick(object sender, EventArgs e)
        {
            // The cancel button and a configuration error both set Cancel_close, so a user who
            // went back to the manual page is not closed out.
            if (!Class_References.Cancel_close)
            {
                Event_Close.Invoke(); //closes the program
            }
        }
    }
}
