/*
 * A WPF page that loads the backup settings from the current user's registry into the shared
 * Class_References fields, lets the user edit and save them, and starts backups. Class_Backup runs
 * on a background thread and reports through static events. Static handlers, subscribed once,
 * reach the page shown last through current and update it through its dispatcher. The USB button
 * opens Window_Dialog, whose events either start the same backup or only re-enable the buttons.
 * Show_Busy switches the buttons, progress bar and label between the idle and busy states.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZalvoZa
{
    public partial class Page_Main : Page
    {
        /// <summary>
        /// Field initializers run in textual order, so CreateSubKey has made sure the key exists
        /// before OpenSubKey opens it read-only. OpenSubKey on a missing key returns null, and the
        /// GetValue calls below would then throw.
        /// </summary>
        private RegistryKey Reg_Save = Registry.CurrentUser.CreateSubKey(@"Software\SC_Modules\SC_SW3SQLBackup");
        private RegistryKey Reg_Get = Registry.CurrentUser.OpenSubKey(@"Software\SC_Modules\SC_SW3SQLBackup");

        public static event EventHandler Evn_USBbackupDone;
        /// <summary>
        /// Holds the thread of the last backup started; each run replaces it.
        /// </summary>
        public static Thread t_StartBackup;

        /// <summary>
        /// The static handlers have no page of their own, so the page must exist before any backup
        /// event fires.
        /// </summary>
        private static Page_Main current; //MainWindow makes a new page after each Cancel and Back

        static Page_Main()
        {
            //static events, subscribed once: one click runs one backup
            Class_Backup.Event_BackupDone += new EventHandler(Backup_Done);
            Class_Backup.Event_CreateSQLConnectionErr += new EventHandler(Show_Ready);
            Window_Dialog.Evn_TriggerBackup += new EventHandler(Run_Backup);
            Window_Dialog.Evn_USBBackupClose += new EventHandler(Show_Ready);
        }

        public Page_Main()
        {
            InitializeComponent();
            current = this;

            // A value missing from the registry takes the default given here. The values go
            // straight into Class_References, so a backup started before any Save uses them.
            Class_References.BackupDBtype = Convert.ToString(Reg_Get.GetValue("BackupDBtype", "Access"));
            Class_References.BackupSets = Convert.ToString(Reg_Get.GetValue("BackupSets", "4"));
            Class_References.BackupMonths = Convert.ToString(Reg_Get.GetValue("BackupMonths", "4"));
            Class_References.BackupLocation = Convert.ToString(Reg_Get.GetValue("BackupLocation", @"c:\softwin3\backup"));
            Class_References.SQLinstance = Convert.ToString(Reg_Get.GetValue("SQLInstance", ""));
            Class_References.Instance_Login = Convert.ToString(Reg_Get.GetValue("uid", "backup_user"));
            Class_References.Instance_PW = Convert.ToString(Reg_Get.GetValue("pw", "<SQL_PASSWORD>"));

            // AutorunStatus is not read from the registry here, so any value but "off", an unset
            // one included, shows the box checked.
            chk_AutoRun.IsChecked = Class_References.AutorunStatus != "off";
            // Anything other than "SQL" counts as Access, the same rule Run_Backup uses to choose
            // the thread.
            rdb_SQL.IsChecked = Class_References.BackupDBtype == "SQL";
            rdb_Access.IsChecked = Class_References.BackupDBtype != "SQL";
            txt_BackupLocation.Text = Class_References.BackupLocation;
            txt_BackupSets.Text = Class_References.BackupSets;
            txt_BackupMonths.Text = Class_References.BackupMonths;
            txt_SQLInstance.Text = Class_References.SQLinstance;
            txt_Login.Text = Class_References.Instance_Login;
            pwd_Password.Password = Class_References.Instance_PW;
        }

        private void btn_Save_Click(object sender, RoutedEventArgs e)
        {
            int number;
            // Both parses write to the same variable because only whether the text parses matters.
            // On failure nothing is saved and the previous settings stay in force.
            if (!int.TryParse(txt_BackupSets.Text, out number) || !int.TryParse(txt_BackupMonths.Text, out number)
                || string.IsNullOrWhiteSpace(txt_BackupLocation.Text))
            {
                MessageBox.Show("Backup sets and backup months must be whole numbers\nand a backup location must be given.", "Settings Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Class_References is updated before the registry, so the next backup in this session
            // uses the new values; the registry keeps them for the next start.
            Class_References.AutorunStatus = chk_AutoRun.IsChecked == true ? "on" : "off";
            Class_References.BackupDBtype = rdb_SQL.IsChecked == true ? "SQL" : "Access";
            Class_References.BackupLocation = txt_BackupLocation.Text;
            Class_References.BackupSets = txt_BackupSets.Text;
            Class_References.BackupMonths = txt_BackupMonths.Text;
            Class_References.SQLinstance = txt_SQLInstance.Text;
            Class_References.Instance_Login = txt_Login.Text;
            Class_References.Instance_PW = pwd_Password.Password;

            Reg_Save.SetValue("AutoRunStatus", Class_References.AutorunStatus);
            Reg_Save.SetValue("BackupDBtype", Class_References.BackupDBtype);
            Reg_Save.SetValue("BackupLocation", Class_References.BackupLocation);
            Reg_Save.SetValue("BackupSets", Class_References.BackupSets);
            Reg_Save.SetValue("BackupMonths", Class_References.BackupMonths);
            Reg_Save.SetValue("SQLInstance", Class_References.SQLinstance);
            Reg_Save.SetValue("uid", Class_References.Instance_Login);
            Reg_Save.SetValue("pw", Class_References.Instance_PW);
        }

        private void btn_Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Browse for folder where backup files are stored.";
            // The dialog opens at the current text. Cancel leaves the text unchanged, and a new
            // folder applies only after Save.
            dialog.SelectedPath = txt_BackupLocation.Text;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txt_BackupLocation.Text = dialog.SelectedPath;
            }
        }

        private void btn_RunBackup_Click(object sender, RoutedEventArgs e)
        {
            Run_Backup();
        }

        private void btn_USBBackup_Click(object sender, RoutedEventArgs e)
        {
            // The buttons stay disabled until Show_Ready or Backup_Done runs: when Window_Dialog
            // raises Evn_USBBackupClose or a backup ends. Show does not block, so this handler
            // returns at once.
            stk_Buttons.IsEnabled = false;
            Window_Dialog dialog = new Window_Dialog();
            dialog.Show();
        }

        private static void Run_Backup() //also called by event from Window_Dialog
        {
            // This runs on the caller's thread and touches controls, so it must be the UI thread.
            current.Show_Busy(true);
            // The type is read once at start, so a Save during a run does not change the backup
            // already running.
            if (Class_References.BackupDBtype == "SQL")
            {
                t_StartBackup = new Thread(Class_Backup.Start_SQL_Connection);
            }
            else
            {
                t_StartBackup = new Thread(Class_Backup.Access_Backup);
            }
            // A background thread does not keep the process alive, so closing the application ends
            // a backup that is still running.
            t_StartBackup.IsBackground = true;
            t_StartBackup.Start();
        }

        private static void Backup_Done() //called by event from Class_Backup
        {
            // USBbackup is set outside this page. When it is true, the USB dialog is told first,
            // still on the backup thread.
            if (Class_References.USBbackup)
            {
                Evn_USBbackupDone.Invoke(); //closes the USB dialog
            }
            // This is raised on the backup thread, so the page's dispatcher updates the controls;
            // Invoke blocks the backup thread until the update has run.
            current.Dispatcher.Invoke(() =>
            {
                current.Show_Busy(false);
                current.lbl_busy.Content = "Backup operation completed successfully";
            }, DispatcherPriority.Background);
        }

        private static void Show_Ready() //called by events from Class_Backup and Window_Dialog
        {
            // Handles both the SQL connection error, raised on the backup thread, and the USB
            // dialog closing; either one only leaves the busy state.
            current.Dispatcher.Invoke(() => { current.Show_Busy(false); }, DispatcherPriority.Background);
        }

        private void Show_Busy(bool busy)
        {
            stk_Buttons.IsEnabled = !busy;
            PBar.IsIndeterminate = busy;
            lbl_busy.Content = busy ? "Backup operation in progress, please wait!" : "";
        }
    }
}
