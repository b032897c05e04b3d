/*
 * Tells the user the trial is unregistered and offers three ways out: dismiss, activate or buy.
 * Every path sets DialogResult to true, which closes this dialog. A confirmed activation that
 * needs a restart shuts the whole application down.
 */
using System.Windows;
using Tao.CustomControl;
using Tao.Helper;

namespace Tao.Views
{
    /// <summary>
    /// UnregisteredWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UnregisteredWindow : AppWindow
    {
        public UnregisteredWindow()
        {
            InitializeComponent();
        }

        private void btnNotNow_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void lnkActivate_Click(object sender, RoutedEventArgs e)
        {
            var form = new ActivateWindow();
            form.Owner = this;
            var result = form.ShowDialog();
            // Closes this dialog whatever the activation window returned.
            DialogResult = true;
            if (result == true && form.NeedRestart)
            {
                Application.Current.Shutdown();
            }
        }

        private void btnPurchase_Click(object sender, RoutedEventArgs e)
        {
            BaseHelper.OpenUrl(App.AppSetting.HomePage + "?form=software");
            DialogResult = true;
        }
    }
}
