/*
 * Runs the main window. On construction it wires the static events from the pages, the backup code
 * and the update dialog, reads or seeds the auto-run and update-check registry values, and picks
 * the start page from them. Leftover update files are deleted before an optional version check,
 * which compares a remote version text with the assembly version and then shows MyDialog. When
 * that dialog triggers an update, the files are downloaded into the program folder, the updater is
 * started and the window closes. Closing the window raises static events so other open windows can
 * close with it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZalvoZa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Field initializers run in textual order, so CreateSubKey here creates the key if it is
        /// absent before the read-only OpenSubKey below opens it; all writes go through this
        /// writable handle.
        /// </summary>
        private RegistryKey Reg_Save = Registry.CurrentUser.CreateSubKey(@"Software\SC_Modules\SC_SW3SQLBackup");
        private RegistryKey Reg_Get = Registry.CurrentUser.OpenSubKey(@"Software\SC_Modules\SC_SW3SQLBackup");

        /// <summary>
        /// Raised from Window_Closing so an open USB-backup dialog and flow-document window can
        /// close together with the main window.
        /// </summary>
        public static event EventHandler Event_CloseDialog;
        public static event EventHandler Event_CloseFlowDoc;

        private bool update_bool = false;

        public MainWindow()
        {
            InitializeComponent();

            // Reset at startup; pressing F9 sets it again when the flow-document window is opened.
            Class_References.DialogFlowDocExist = false;
            //Events
            Page_AutoRun.Event_CancelRun += new EventHandler(CancelRun);
            Page_Restore.Event_BacktoBackup += new EventHandler(CancelRun);
            Page_AutoRun.Event_Close += new EventHandler(CloseProgram);
            Class_Backup.Event_CreateSQLDBerror += new EventHandler(SQLDBerror);
            Class_Backup.Event_CreateSQLConnectionErr += new EventHandler(SQLConnectionErr);
            MyDialog.Evn_TriggerUpdate += new EventHandler(Download_Version);

            //Check autorun in registry
            if (Reg_Get.GetValue("AutoRunStatus") == null)
            {
                // A missing value is seeded as off, so a first run starts on the manual page.
                Reg_Save.SetValue("AutoRunStatus", "off");
                Class_References.AutorunStatus = "off";
            }
            else
            {
                Class_References.AutorunStatus = Convert.ToString(Reg_Get.GetValue("AutoRunStatus"));
            }
            Console.WriteLine(Class_References.AutorunStatus);

            //Select Start Page depending off registry
            if (Class_References.AutorunStatus == "off")
            {
                // Only the exact string off picks this page; any other stored value, such as On,
                // leads to the auto-run page.
                PageFrame.Content = new Page_Main(); //Manual backup start
            }
            else
            {
                PageFrame.Content = new Page_AutoRun(); //Automatic backup start
            }

            //Check Update registry
            if (Reg_Get.GetValue("UpdateCheck") == null)
            {
                Reg_Save.SetValue("UpdateCheck", "true");
                Class_References.UpdateChk = true;
            }
            else
            {
                // Convert.ToBoolean parses the stored text, so the true or false strings written
                // here round-trip.
                Class_References.UpdateChk = Convert.ToBoolean(Reg_Get.GetValue("UpdateCheck"));
            }
            
            // Runs before any version check so that an updater left by an earlier run cannot be
            // taken for a fresh download in Download_Version, which launches whatever
            // Update_Program.exe it finds.
            Remove_OldUpdates();
        
            Title = "Softwin3 Backup      Version:" + AssemblyVersion;

            // Auto-run starts never check for updates, so no dialog interrupts an unattended
            // backup.
            if (Class_References.AutorunStatus == "off" && Class_References.UpdateChk)
            {
                Check_Version();
            }            
        }

        public string AssemblyVersion
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public void CancelRun() //called by event from Page_AutoRun
        {
            PageFrame.Content = new Page_Main();
        }

        public void CloseProgram() //called by event from Page_AutoRun
        {
            // Close is marshalled to the UI thread because this also runs from Page_AutoRun's
            // close timer, whose Elapsed handler runs on a thread-pool thread.
            Dispatcher.Invoke(() => { Close(); }, DispatcherPriority.Background);
        }

        public void SQLDBerror() //called by event from Class_Backup
        {
            MessageBox.Show("Backup can not create temp SQL database\n" +
                "Delete existing SQLTemp folder in c:\\Softwin3\\Backup folder\n" +
                "Backup process will be terminated!", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);

            CloseProgram();
        }

        /// <summary>
        /// Unlike SQLDBerror, this only reports the failure and leaves the program open.
        /// </summary>
        public void SQLConnectionErr() //called by event from Class_Backup
        {
            MessageBox.Show("Backup can not connect to SQL Database\n" +
                "Incorrect Password or Login Name for the SQL Database\n" +
                "Backup process will be terminated!", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Each flag decides whether its close event is raised, so only windows that were
            // opened get told to close.
            if (Class_References.USBbackup)
            {
                Event_CloseDialog.Invoke();
            }

            if (Class_References.DialogFlowDocExist)
            
            {
                Event_CloseFlowDoc.Invoke();
            }            
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F9)
            {
                // Set before showing so that Window_Closing raises Event_CloseFlowDoc; every F9
                // press opens another instance.
                Class_References.DialogFlowDocExist = true;
                Window_FlowDoc doc = new Window_FlowDoc();
                doc.Show();
            }
            if (e.Key == Key.F1 || e.Key == Key.F2)
            {
                Window_Help dialog = new Window_Help();
                dialog.Show();
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            CloseProgram();
        }

        private void MenuItem_Help_Click(object sender, RoutedEventArgs e)
        {
            Window_Help dialog = new Window_Help();
            dialog.Show();
        }

        private void MenuItem_Restore_Click(object sender, RoutedEventArgs e)
        {
            PageFrame.Content = new Page_Restore();
        }

        private void MenuItem_Exit_Click(object sender, RoutedEventArgs e)
        {
            CloseProgram();
        }

        private void MenuItem_CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            Check_Version();
        }

        private void Check_Version()
        {
            try
            {
                HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(@"https://updates.example/Downloads/MilaVo/version.txt");
                myHttpWebRequest.UserAgent = "Hej";

                string[] splits;
                // GetResponse blocks the UI thread until the server answers.
                WebResponse myWebResponse = myHttpWebRequest.GetResponse();
                Stream stream = myWebResponse.GetResponseStream();

                using (StreamReader reader = new StreamReader(stream))
                {
                    string result = reader.ReadToEnd();
                    // The text must have at least four dot-separated parts; fewer make the
                    // indexing below throw, and the empty catch then ends the check with no
                    // message.
                    splits = result.Split('.');
                }
                Version webVersion = new Version(string.Join(".", splits[0], splits[1], splits[2], splits[3])); //compared part by part: 1.10 is newer than 1.9

                Version localVersion = new Version(AssemblyVersion);

                if (webVersion > localVersion)
                {
                    Class_References.update_OK = false;
                    MyDialog dialog = new MyDialog();
                    dialog.Show();
                }
                else
                {
                    Class_References.update_OK = true;

                    MyDialog dialog = new MyDialog();
                    dialog.Show();
                }
            }
            catch
            { }
        }

        private void Download_Version()
        {
            // Runs when MyDialog raises Evn_TriggerUpdate; the wait cursor covers the downloads,
            // which run one after another on the UI thread.
            Cursor = Cursors.Wait;

            string path = AppDomain.CurrentDomain.BaseDirectory;
            
            try
            {
                // A failed download skips the remaining ones, and the empty catch lets the method
                // go on to the launch check.
                WebClient client = new WebClient();
                client.DownloadFile("https://updates.example/Downloads/MilaVo/MilaVo.zip", path + @"\SCS_Backup.zip");
                client.DownloadFile("https://updates.example/Downloads/Update/Update_Program.exe", path + @"\Update_Program.exe");
                client.DownloadFile("https://updates.example/Downloads/MilaVo/info.txt", path + @"\info.txt");
                client.DownloadFile("https://updates.example/Downloads/MilaVo/CALLAREL_sw3_Backup.help.pdf", path + @"\SCS_sw3_Backup.help.pdf");
            }
            catch 
            {}
            
            // Only an updater that is present gets started; the window closes either way.
            if (File.Exists(path + @"\Update_Program.exe"))
            {
                Console.WriteLine("start updateprog");
                System.Diagnostics.Process.Start(path + @"\Update_Program.exe");
            }
            Cursor = Cursors.Arrow;
            Close();
        }

        private void Remove_OldUpdates()
        {
            // Deletes the updater, the archive, info.txt and the .001 files from the program
            // folder when they exist.
            string path = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(path + @"\Update_Program.exe"))
            { File.Delete(path + @"\Update_Program.exe"); }

            if (File.Exists(path + @"\SCS_Backup.zip"))
            { File.Delete(path + @"\SCS_Backup.zip"); }

            if (File.Exists(path + @"\SCS_Backup.001"))
            { File.Delete(path + @"\SCS_Backup.001"); }

            if (File.Exists(path + @"\info.txt"))
            { File.Delete(path + @"\info.txt"); }

            if (File.Exists(path + @"\SCS_sw3_Backup.help.001"))
            { File.Delete(path + @"\SCS_sw3_Backup.help.001"); }
        }

        private void MenuItem_RestoreSQL_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Auto restore for SQL Bak files not implemented yet", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
