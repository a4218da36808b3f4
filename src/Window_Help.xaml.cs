/*
 * Shows the help PDF from the application's base directory in web_Help. When the file is absent,
 * it hides web_Help and shows txt_NoHelp instead.
 */
using System;
using System.IO;
using System.Windows;

namespace ZalvoZa
{
    /// <summary>
    /// Interaction logic for Window_Help.xaml
    /// </summary>
    public partial class Window_Help : System.Windows.Window
    {
        public Window_Help()
        {
            InitializeComponent();
            string helpFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SCS_sw3_Backup.help.pdf"); //saved by Download_Version
            if (File.Exists(helpFile))
            {
                // BaseDirectory makes the combined path absolute, which the Uri constructor
                // requires.
                web_Help.Navigate(new Uri(helpFile));
            }
            else
            {
                web_Help.Visibility = Visibility.Collapsed;
                txt_NoHelp.Visibility = Visibility.Visible;
            }
        }
    }
}
