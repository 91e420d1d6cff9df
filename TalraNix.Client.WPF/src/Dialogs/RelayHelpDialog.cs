/*
 * A modal help window for the relay feature: its two buttons set DialogResult to true or false and
 * close, so ShowDialog returns the user's choice.
 */
using System.Windows;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 「配送中继」操作说明弹窗：点「是」返回 true，点关闭返回 false。
    /// </summary>
    public partial class RelayHelpDialog : Window
    {
        public RelayHelpDialog()
        {
            InitializeComponent();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
