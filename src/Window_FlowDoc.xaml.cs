/*
 * Builds a window that lists backup settings read from Class_References, each as a bold label and
 * its value on its own line. The constructor subscribes to MainWindow's close event so the window
 * can be closed from there. The Closing handler unsubscribes and clears the DialogFlowDocExist
 * flag.
 */
using System.Windows;
using System.Windows.Documents;

namespace ZalvoZa
{
    /// <summary>
    /// Interaction logic for Window_FlowDoc.xaml
    /// </summary>
    public partial class Window_FlowDoc : System.Windows.Window
    {
        public Window_FlowDoc()
        {
            InitializeComponent();
            // This static subscription is removed in Window_Closing; otherwise the event would
            // keep referencing this window after it closes.
            MainWindow.Event_CloseFlowDoc += CloseFlowDoc;

            Add_Setting("Automatic backup", Class_References.AutorunStatus);
            Add_Setting("Database type", Class_References.BackupDBtype);
            Add_Setting("Backup location", Class_References.BackupLocation);
            Add_Setting("Backup sets", Class_References.BackupSets);
            Add_Setting("Backup months", Class_References.BackupMonths);
            Add_Setting("SQL instance", Class_References.SQLinstance);
            Add_Setting("SQL login", Class_References.Instance_Login);
        }

        private void Add_Setting(string name, string value)
        {
            // Each setting adds three inlines: the bold label with a colon, the plain value, then
            // a line break.
            par_Settings.Inlines.Add(new Run(name + ": ") { FontWeight = FontWeights.Bold });
            par_Settings.Inlines.Add(new Run(value));
            par_Settings.Inlines.Add(new LineBreak());
        }

        private void CloseFlowDoc() //called by event from MainWindow
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.Event_CloseFlowDoc -= CloseFlowDoc;
            Class_References.DialogFlowDocExist = false;
        }
    }
}
