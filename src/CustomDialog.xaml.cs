using System.Windows;
using SuperVpn.model;

namespace SuperVpn
{
    /// <summary>
    /// A dialog with a title, a text and two buttons. Confirm raises ButtonClicked and closes;
    /// cancel closes.
    /// </summary>
    public partial class CustomDialog : Window
    {
        public event EventHandler ButtonClicked;

        public CustomDialog(DialogInfo dialogInfo)
        {
            InitializeComponent();

            this.tb_title.Text = dialogInfo.title;
            this.tb_content.Text = dialogInfo.content;
            this.bt_cancel.Content = dialogInfo.cancel_button_text;
            this.bt_confirm.Content = dialogInfo.confirm_button_text;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ButtonClicked?.Invoke(this, EventArgs.Empty);
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
