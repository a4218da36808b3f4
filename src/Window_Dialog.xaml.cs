/*
 * Runs a one-off backup to a chosen drive. It points the shared backup location at a drive root
 * plus a folder name, raises a static event to start the backup, and puts the previous location
 * back when the window closes. While open, it closes itself when the backup-done or close-dialog
 * event fires.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;

namespace ZalvoZa
{
    /// <summary>
    /// Interaction logic for Window_Dialog.xaml
    /// </summary>
    public partial class Window_Dialog : System.Windows.Window
    {
        public static event EventHandler Evn_TriggerBackup;
        public static event EventHandler Evn_USBBackupClose;

        /// <summary>
        /// Kept parallel to the combo box items, so a selected index picks the same drive root
        /// here.
        /// </summary>
        private List<string> drivelist = new List<string>();

        public Window_Dialog()
        {
            InitializeComponent();
            Page_Main.Evn_USBbackupDone += CloseUSBWindow;            
            MainWindow.Event_CloseDialog += CloseUSBWindow;
            Class_References.USBbackup = true;
            // This must run before BackupLocation is changed, because Window_Closing restores this
            // saved value.
            StoreOldLocation();
            LoadDrives();
        }

        public void StoreOldLocation()
        {
            OldBackupLocation = Class_References.BackupLocation;
        }

        string OldBackupLocation;

        private void btn_RunBackup_Click(object sender, RoutedEventArgs e)
        {
            if (cmb_DriveNames.SelectedIndex < 0 || string.IsNullOrEmpty(txt_FolderName.Text))
            {
                MessageBox.Show("Drive and Folder name must be provided\nto continue with backup.", "Backup Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            else
            {
                // Drive roots end with a separator, so "E:\" plus "Backups" gives "E:\Backups".
                Class_References.BackupLocation = drivelist[cmb_DriveNames.SelectedIndex] + txt_FolderName.Text;
                Console.WriteLine(Class_References.BackupLocation);
                Evn_TriggerBackup.Invoke();
            }           
        }

        private void LoadDrives()
        {
            // Get available logical drives
            DriveInfo[] Drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in Drives)
            {
                string drivelabel = drive.RootDirectory.Root.ToString();
                cmb_DriveNames.Items.Add(drivelabel);
                drivelist.Add(drivelabel);
            }
        }      

        private void cmb_DriveNames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Console.WriteLine(drivelist[cmb_DriveNames.SelectedIndex]);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Class_References.BackupLocation = OldBackupLocation;
            Class_References.USBbackup = false;            
            // These events are static, so without unsubscribing they would keep calling into this
            // closed window.
            Page_Main.Evn_USBbackupDone -= CloseUSBWindow;
            MainWindow.Event_CloseDialog -= CloseUSBWindow;
            Evn_USBBackupClose.Invoke();
        }

        private void CloseUSBWindow()
        {
            // The close is marshalled onto the window's thread, so it works when an event is
            // raised from another thread.
            this.Dispatcher.Invoke(() => { this.Close(); } , DispatcherPriority.Background);
        }
    }
}
