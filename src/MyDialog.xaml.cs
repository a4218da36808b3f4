/*
 * Shows the update prompt. The message and buttons depend on whether an update was found, and the
 * checkbox both shows and saves the automatic update-check setting. Choosing Yes raises a static
 * event so that a subscriber runs the update, and then the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Input;

namespace ZalvoZa
{
    /// <summary>
    /// Interaction logic for MyDialog.xaml
    /// </summary>
    public partial class MyDialog : System.Windows.Window
    {
        public static event EventHandler Evn_TriggerUpdate;

        public MyDialog()
        {
            InitializeComponent();
            // When update_OK is false an update is waiting. Otherwise only one OK button remains,
            // because No is relabelled and Yes is hidden.
            if (Class_References.update_OK == false)
            {
                txt_dialogMessage.Text = "An update for MilaVo is available. Select Yes to update to the latest version";
            }
            else
            {
                txt_dialogMessage.Text = "The latest version is currently installed.";
                btn_Yes_Message.Visibility = Visibility.Hidden;
                btn_No_Message.Content = "OK";
            }
            if(Class_References.UpdateChk)
            {
                chk_UpdateCheck.IsChecked = true;
                chk_UpdateCheck.Content = "Automatically check for updates";
            }
            else
            {
                chk_UpdateCheck.IsChecked = false;
                chk_UpdateCheck.Content = "Never check for updates";
            }
        }
        /// <summary>
        /// The key is created or opened under the current user as soon as the dialog is
        /// constructed, and the checkbox handler writes to it.
        /// </summary>
        RegistryKey Reg_Save = Registry.CurrentUser.CreateSubKey(@"Software\SC_Modules\SC_SW3SQLBackup");
        RegistryKey Reg_Get = Registry.CurrentUser.OpenSubKey(@"Software\SC_Modules\SC_SW3SQLBackup");

        private void btn_Yes_Message_Click(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            // The update runs inside the wait cursor, and the dialog closes only after every
            // subscriber has returned.
            Evn_TriggerUpdate.Invoke();            
            this.Cursor = Cursors.Arrow;
            this.Close();
        }

        private void btn_No_Message_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void chk_AutoUpdate_Click(object sender, RoutedEventArgs e)
        {
            if(chk_UpdateCheck.IsChecked==true)
            {
                // The setting is stored as the string "true" or "false", not as a registry number.
                Reg_Save.SetValue("UpdateCheck", "true");
                chk_UpdateCheck.Content = "Automatically check for updates";
            }
            else
            {
                Reg_Save.SetValue("UpdateCheck", "false");
                chk_UpdateCheck.Content = "Never check for updates";
            }
        }
    }
}
