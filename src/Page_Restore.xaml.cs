/*
 * Restores files from zip backups. It lists the zip files in a backup folder under six category
 * nodes chosen by file-name prefix. Selecting a zip lists its entry names. Restore maps the
 * selected zip's category to a fixed target folder and extracts the whole archive into a temp
 * subfolder there. It then copies either the chosen entries or every top-level file over the
 * target, overwriting, and deletes the temp folder. The restoreFile and restorePath fields carry
 * the selection from the tree handlers into Unzip_SelectedFile, so restore must follow a
 * selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using System.IO;
using System.IO.Compression;


namespace ZalvoZa
{
    /// <summary>
    /// Interaction logic for Page_Restore.xaml
    /// </summary>
    public partial class Page_Restore : Page
    {
        /// <summary>
        /// Raised with no arguments when the Backup button is clicked, so that a subscriber can
        /// react to it.
        /// </summary>
        public static event EventHandler Event_BacktoBackup;

        /// <summary>
        /// This is the target folder chosen in btn_Restore_Click from the selected node's category.
        /// Unzip_SelectedFile builds its temp folder inside it.
        /// </summary>
        string restorePath=null;
        /// <summary>
        /// This is the header text of the last selected tree node, which is the zip's bare file
        /// name. It is set both on selection and on restore.
        /// </summary>
        string restoreFile = null;
        string[] selectedfiles = null;
        string zipfilename;
        public Page_Restore()
        {
            InitializeComponent();
            TreeviewLoad();
        }

        /// <summary>
        /// Rebuilds the tree from the zip files in the backup folder. If that folder does not
        /// exist, nothing is cleared or added and the previous tree stays. Each of the six
        /// categories rescans the same file array with its own prefix.
        /// </summary>
        public void TreeviewLoad()
        {
            if (Directory.Exists(txt_BackupLocation.Text))
            {
                TreeViewOptions.Items.Clear();
                // Only .zip files directly in the folder are found. Subfolders are ignored.
                string[] filenames = Directory.GetFiles(txt_BackupLocation.Text, "*.zip", SearchOption.TopDirectoryOnly);

                var icon_restore = new Image();
                icon_restore.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Box16.png"));
                // now the text display
                var txt_Title_Audit = new TextBlock();
                var imgRun_Audit = new InlineUIContainer(icon_restore);
                TreeViewItem AuditFiles = new TreeViewItem();

                txt_Title_Audit.FontWeight = FontWeights.Bold;
                txt_Title_Audit.FontSize = 14;
                txt_Title_Audit.Inlines.Add(imgRun_Audit);
                txt_Title_Audit.Inlines.Add("  ");
                txt_Title_Audit.Inlines.Add("Audit Files");

                // Restore matches this exact header text to pick the target folder, so the two
                // strings must stay identical.
                AuditFiles.Header = "Audit Files";
                
                TreeViewOptions.Items.Add(AuditFiles);


                foreach (string fname in filenames)
                {
                    // This is an ordinal, case-sensitive prefix test. "Audit_1.zip" is listed
                    // here, but "audit_1.zip" is not. A name that starts with none of the six
                    // prefixes appears in no category. No prefix starts another, so a file lands
                    // in at most one category.
                    if (Path.GetFileName(fname).StartsWith("Audit", StringComparison.Ordinal))
                    {
                        // The Tag keeps the last access time, formatted by the current culture.
                        // The selection handler only writes it to the console.
                        DateTime LastAccessTime = File.GetLastAccessTime(fname);
                        String filename = Path.GetFileName(fname);

                        TreeViewItem Audit_Item = new TreeViewItem();
                        Audit_Item.Header = filename;
                        Audit_Item.Tag = LastAccessTime.ToString();
                        AuditFiles.Items.Add(Audit_Item);

                    }                    
                }

                TreeViewItem ConfigFiles = new TreeViewItem();

                var icon_restoreConfig = new Image();
                icon_restoreConfig.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Box16.png"));
                // now the text display
                var txt_Title_Config = new TextBlock();
                var imgRun_Config = new InlineUIContainer(icon_restoreConfig);

                txt_Title_Config.FontWeight = FontWeights.Bold;
                txt_Title_Config.FontSize = 14;
                txt_Title_Config.Inlines.Add(imgRun_Config);
                txt_Title_Config.Inlines.Add("  ");
                txt_Title_Config.Inlines.Add("Config Files");

                ConfigFiles.Header = "Config Files";

                TreeViewOptions.Items.Add(ConfigFiles);

                // This is the same filter again with the "Config" prefix, run over the full array.
                foreach (string fname in filenames)
                {
                    if (Path.GetFileName(fname).StartsWith("Config", StringComparison.Ordinal))
                    {
                        DateTime LastAccessTime = File.GetLastAccessTime(fname);
                        String filename = Path.GetFileName(fname);

                        TreeViewItem Config_Item = new TreeViewItem();
                        Config_Item.Header = filename;
                        Config_Item.Tag = LastAccessTime.ToString();
                        ConfigFiles.Items.Add(Config_Item);

                    }                    
                }

                TreeViewItem DataFiles = new TreeViewItem();

                var icon_restoreData = new Image();
                icon_restoreData.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Box16.png"));
                // now the text display
                var txt_Title_Data = new TextBlock();
                var imgRun_Data = new InlineUIContainer(icon_restoreData);

                txt_Title_Data.FontWeight = FontWeights.Bold;
                txt_Title_Data.FontSize = 14;
                txt_Title_Data.Inlines.Add(imgRun_Data);
                txt_Title_Data.Inlines.Add("  ");
                txt_Title_Data.Inlines.Add("Data Files");

                DataFiles.Header = "Data Files";

                TreeViewOptions.Items.Add(DataFiles);

                foreach (string fname in filenames)
                {
                    if (Path.GetFileName(fname).StartsWith("Data", StringComparison.Ordinal))
                    {
                        DateTime LastAccessTime = File.GetLastAccessTime(fname);
                        String filename = Path.GetFileName(fname);

                        TreeViewItem Data_Item = new TreeViewItem();
                        Data_Item.Header = filename;
                        Data_Item.Tag = LastAccessTime.ToString();
                        DataFiles.Items.Add(Data_Item);

                    }
                }

                TreeViewItem LogFiles = new TreeViewItem();

                var icon_restoreLog = new Image();
                icon_restoreLog.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Box16.png"));
                // now the text display
                var txt_Title_Log = new TextBlock();
                var imgRun_Log = new InlineUIContainer(icon_restoreLog);

                txt_Title_Log.FontWeight = FontWeights.Bold;
                txt_Title_Log.FontSize = 14;
                txt_Title_Log.Inlines.Add(imgRun_Log);
                txt_Title_Log.Inlines.Add("  ");
                txt_Title_Log.Inlines.Add("Log Files");

                LogFiles.Header = "Log Files";

                TreeViewOptions.Items.Add(LogFiles);

                foreach (string fname in filenames)
                {
                    if (Path.GetFileName(fname).StartsWith("Log", StringComparison.Ordinal))
                    {
                        DateTime LastAccessTime = File.GetLastAccessTime(fname);
                        String filename = Path.GetFileName(fname);

                        TreeViewItem Log_Item = new TreeViewItem();
                        Log_Item.Header = filename;
                        Log_Item.Tag = LastAccessTime.ToString();
                        LogFiles.Items.Add(Log_Item);

                    }
                }

                TreeViewItem ReportFiles = new TreeViewItem();

                var icon_restoreReport = new Image();
                icon_restoreReport.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Box16.png"));
                // now the text display
                var txt_Title_Report = new TextBlock();
                var imgRun_Report = new InlineUIContainer(icon_restoreReport);

                txt_Title_Report.FontWeight = FontWeights.Bold;
                txt_Title_Report.FontSize = 14;
                txt_Title_Report.Inlines.Add(imgRun_Report);
                txt_Title_Report.Inlines.Add("  ");
                txt_Title_Report.Inlines.Add("Report Files");

                ReportFiles.Header = "Report Files";

                TreeViewOptions.Items.Add(ReportFiles);

                foreach (string fname in filenames)
                {
                    if (Path.GetFileName(fname).StartsWith("Report", StringComparison.Ordinal))
                    {
                        DateTime LastAccessTime = File.GetLastAccessTime(fname);
                        String filename = Path.GetFileName(fname);

                        TreeViewItem Report_Item = new TreeViewItem();
                        Report_Item.Header = filename;
                        Report_Item.Tag = LastAccessTime.ToString();
                        ReportFiles.Items.Add(Report_Item);

                    }
                }

                TreeViewItem PhotoFiles = new TreeViewItem();

                var icon_restorePhoto = new Image();
                icon_restorePhoto.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Box16.png"));
                // now the text display
                var txt_Title_Photo = new TextBlock();
                var imgRun_Photo = new InlineUIContainer(icon_restorePhoto);

                txt_Title_Photo.FontWeight = FontWeights.Bold;
                txt_Title_Photo.FontSize = 14;
                txt_Title_Photo.Inlines.Add(imgRun_Photo);
                txt_Title_Photo.Inlines.Add("  ");
                txt_Title_Photo.Inlines.Add("Photo Files");

                PhotoFiles.Header = "Photo Files";

                TreeViewOptions.Items.Add(PhotoFiles);

                foreach (string fname in filenames)
                {
                    if (Path.GetFileName(fname).StartsWith("Photo", StringComparison.Ordinal))
                    {
                        DateTime LastAccessTime = File.GetLastAccessTime(fname);
                        String filename = Path.GetFileName(fname);

                        TreeViewItem Photo_Item = new TreeViewItem();
                        Photo_Item.Header = filename;
                        Photo_Item.Tag = LastAccessTime.ToString();
                        PhotoFiles.Items.Add(Photo_Item);

                    }                    
                }

            }
        }
        private void btn_Backup_Click(object sender, RoutedEventArgs e)
        {
            // The event is raised directly, so the page relies on some subscriber being attached.
            Event_BacktoBackup.Invoke();
        }

        /// <summary>
        /// Works out where the selected zip should be restored from its parent category, then hands
        /// off to Unzip_SelectedFile.
        /// </summary>
        private void btn_Restore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing selected, item is null and reading its Parent throws. When a
                // category node is selected, its Parent is the TreeView itself, so the cast
                // throws. Both cases reach the bare catch below.
                TreeViewItem item = (TreeViewItem)TreeViewOptions.SelectedItem;

                TreeViewItem parent = (TreeViewItem)item.Parent;
                restoreFile = item.Header.ToString();
                String header = parent.Header.ToString();
                Console.WriteLine("Header - " + header + " restore file = " + restoreFile);
                // For example, "Log_x.zip" under Log Files restores into C:\Softwin3\log. Data
                // Files and Report Files share the database folder.
                if (header == "Audit Files")
                {
                    restorePath = @"C:\Softwin3\AUDIT";
                }
                else if (header == "Config Files")
                {
                    restorePath = @"C:\Softwin3\config";
                }
                else if (header == "Data Files")
                {
                    restorePath = @"C:\Softwin3\database";
                }
                else if (header == "Log Files")
                {
                    restorePath = @"C:\Softwin3\log";
                }
                else if (header == "Report Files")
                {
                    restorePath = @"C:\Softwin3\database";
                }
                else if (header == "Photo Files")
                {
                    restorePath = @"C:\Softwin3\photo";
                }

                Console.WriteLine(restorePath);
                Unzip_SelectedFile();

            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                // Only I/O, permission and bad-archive errors from extracting or copying arrive
                // here. The wait cursor set during unzip is reset first.
                this.Cursor = Cursors.Arrow; //a temp folder left behind is offered for removal at the next restore
                MessageBox.Show("Restore process failed.\n" + ex.Message, "Restore Error", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch
            {
                // Any other exception, such as the null or cast errors from a missing or category
                // selection, is reported as a selection mistake.
                MessageBox.Show("Double click on option to display backup files\nand select backup zip file to restore!", "Selection Error", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
        }

        /// <summary>
        /// Requires restorePath and restoreFile to be set. The archive is always extracted in full,
        /// and listfiles then decides whether some entries or all top-level files are copied. Every
        /// path that extracts the archive also deletes the temp folder when it finishes normally.
        /// </summary>
        private void Unzip_SelectedFile()
        {
            Console.WriteLine(txt_BackupLocation.Text + @"\" + restoreFile);
            Console.WriteLine(restorePath + @"\temp");
            MessageBoxResult result = MessageBoxResult.None;
            MessageBoxResult result2 = MessageBoxResult.None;
            // A temp folder left by an earlier run is handled first. OK deletes it with all its
            // contents, and Cancel returns before anything is changed.
            if (Directory.Exists(restorePath + @"\temp"))
            {
                result = MessageBox.Show("Temporary extraction folder exists.\nRemove temporary folder and create new temporary folder.\nOr Cancel restore process?", "Temporary folder exists", System.Windows.MessageBoxButton.OKCancel, MessageBoxImage.Question);
                Console.WriteLine("Its the answer = " + result);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
                else
                {
                    Directory.Delete(restorePath + @"\temp", true);
                }
            }

            this.Cursor = Cursors.Wait;

            // If the zip has gone from the backup folder, nothing is extracted and no message is
            // shown.
            if (File.Exists(txt_BackupLocation.Text + @"\" + restoreFile))
            {
                // The temp folder is new and empty here, so ExtractToDirectory, which does not
                // overwrite existing files, finds nothing in its way.
                DirectoryInfo dir = Directory.CreateDirectory(restorePath + @"\temp");//extract zip file to temporary folder
                Console.WriteLine(dir.FullName);
                //Unzip File to Temporary Directory
                ZipFile.ExtractToDirectory(txt_BackupLocation.Text + @"\" + restoreFile, dir.FullName);
                         
                // listfiles holds the entry names of the zip from the last selection. Any selected
                // name means a partial restore, and no selection means a full restore.
                if (listfiles.SelectedItems.Count>0)
                {
                    result2 = MessageBox.Show("Replace files in " + restorePath + "\nwith selected files from " + restoreFile + " backup file?", "Replace Files", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (MessageBoxResult.Yes == result2)
                    {
                        foreach (var item in listfiles.SelectedItems)
                        {
                            // Entry names carry no folder part, so each copy reads from the top of
                            // the temp folder and overwrites the same-named file in the target.
                            File.Copy(dir.FullName + @"\" + item,restorePath + @"\" + item, true);
                        }
                        
                        this.Cursor = Cursors.Arrow;
                        MessageBox.Show("Only selected files were restored successfully.", "Restore", System.Windows.MessageBoxButton.OK, MessageBoxImage.Asterisk);
                       
                        //Delete the temp folder
                        Directory.Delete(restorePath + @"\temp", true);
                    }
                    else
                    {
                        this.Cursor = Cursors.Arrow;
                        MessageBox.Show("Restore process was canceled.", "Restore", System.Windows.MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        // The temp folder is removed even when the user declines, so the next
                        // restore does not meet the leftover prompt.
                        Directory.Delete(restorePath + @"\temp", true);
                    }
                }
                else
                {
                    result2 = MessageBox.Show("Replace all files in " + restorePath + "\nwith all files from " + restoreFile + " backup file?", "Replace Files", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (MessageBoxResult.Yes == result2)
                    {
                        // GetFiles is not recursive, so files that were extracted into subfolders
                        // are not copied in a full restore.
                        foreach (FileInfo file in dir.GetFiles())
                        {
                            File.Copy(dir.FullName + @"\" + file,restorePath + @"\" + file.Name, true);
                        }

                        this.Cursor = Cursors.Arrow;
                        MessageBox.Show("All files were restored successfully.", "Restore", System.Windows.MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        Directory.Delete(restorePath + @"\temp", true);
                    }
                    else
                    {
                        this.Cursor = Cursors.Arrow;
                        MessageBox.Show("Restore process was canceled.", "Restore", System.Windows.MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        Directory.Delete(restorePath + @"\temp", true);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes listfiles with the entry names of the newly selected zip so that a partial
        /// restore can pick from them.
        /// </summary>
        private void TreeViewOptions_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem item = (TreeViewItem)TreeViewOptions.SelectedItem;
            if (item == null)
            {
                return;
            }
            restoreFile = item.Header.ToString();
            Console.WriteLine(item.Tag);
            // Category headers never name a real file, so selecting a category leaves listfiles as
            // it was. restoreFile still takes the category header text.
            if (File.Exists(txt_BackupLocation.Text + @"\" + item.Header?.ToString()))
            {
                listfiles.Items.Clear();
                string fileName = txt_BackupLocation.Text + @"\" + item.Header ?.ToString();

                try
                {
                    // The archive is opened only for reading and disposed right after listing, so
                    // it is not held open when a restore later extracts it.
                    using (ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(fileName))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            // Name is only the last path segment, so "sub/a.txt" is listed as
                            // "a.txt", and folder entries give an empty name.
                            listfiles.Items.Add(entry.Name);
                        }
                    }
                }
                catch
                {
                    // Any failure to read the archive is reported as corruption, and the list
                    // stays cleared.
                    MessageBox.Show("Error opening backup file\nBackup file is corrupt", "Error", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Lets the user pick a different backup folder and reloads the tree from it.
        /// </summary>
        private void btn_Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Browse for folder where backup files are stored.";
            dialog.RootFolder = Environment.SpecialFolder.Desktop;
            // The dialog opens at the default backup folder, not at the location currently shown.
            dialog.SelectedPath = @"C:\Softwin3\Backup";
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return; //canceled: the location stays
            }
            // Set the text box to the selected path
            txt_BackupLocation.Text = dialog.SelectedPath;
            txt_BackupLocation.Focus();
            // Reloading here makes the tree match the newly chosen folder straight away.
            TreeviewLoad();
        }
    }
}
