/*
 * Shows a message in a modal window and reports which button closed it. MineShowDialog blocks in
 * ShowDialog until a click handler stores YES or NO and closes the window; closing it any other
 * way leaves the initial CANSEL.
 */
using System;
using System.Windows;

namespace _19xxBaseSet
{
    public enum MineDialogResult
    {
        YES,
        NO,
        CANSEL
    }

    /// <summary>
    /// Interaction logic for SearchDeviceDialog.xaml
    /// </summary>
    public partial class SearchDeviceDialog : Window
    {
        private MineDialogResult result = MineDialogResult.CANSEL;

        public SearchDeviceDialog(String message)
        {
            InitializeComponent();
            message_tb.Text = message;
        }

        public MineDialogResult MineShowDialog()
        {
            ShowDialog();
            return result;
        }

        private void yes_button_Click(object sender, RoutedEventArgs e)
        {
            result = MineDialogResult.YES;
            Close();
        }

        private void no_button_Click(object sender, RoutedEventArgs e)
        {
            result = MineDialogResult.NO;
            Close();
        }
    }
}
