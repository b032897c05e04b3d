/*
 * Shows a form for a name, an email and a licence key, and passes the trimmed values to d.B. When
 * that call succeeds, the form starts a new copy of the program and closes with NeedRestart set.
 * All texts come from Tr when the window is built. The Activate button is enabled only while all
 * three fields hold non-blank text. The link opens the configured home page.
 */
using A;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Tao.CustomControl;
using Tao.Helper;

namespace Tao.Views
{
    /// <summary>
    /// ActivateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ActivateWindow : AppWindow
    {
        /// <summary>
        /// True after a successful activation, which has started the program again; the caller then
        /// shuts this run down.
        /// </summary>
        public bool NeedRestart { get; private set; }

        public ActivateWindow()
        {
            InitializeComponent();

            Title = Tr.Get("ActivateTitle");
            txtIntro.Text = Tr.Get("ActivateIntro");
            lblName.Text = Tr.Get("Name");
            lblEmail.Text = Tr.Get("Email");
            lblLicenseKey.Text = Tr.Get("LicenseKey");
            btnActivate.Content = Tr.Get("Activate");
            runNoLicense.Text = Tr.Get("NoLicense") + " ";
            runBuyOne.Text = Tr.Get("BuyOne");
        }

        private void Field_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Activate needs all three fields.
            btnActivate.IsEnabled = txtName.Text.Trim().Length > 0
                                    && txtEmail.Text.Trim().Length > 0
                                    && txtLicenseKey.Text.Trim().Length > 0;
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            // The values are passed trimmed, so spaces around pasted text do not count. A false
            // result gives a reason, and LicErr followed by that reason is the text key; a key Tr
            // lacks is shown as the key itself.
            if (!d.B(txtName.Text.Trim(), txtEmail.Text.Trim(), txtLicenseKey.Text.Trim(), out E reason))
            {
                // A refusal leaves the dialog open for another try.
                new MessageWindow(Tr.Get("LicErr" + reason), Title, Tr.Get("Ok"), "", "error") { Owner = this }.ShowDialog();
                return;
            }

            new MessageWindow(Tr.Get("ActivatedRestart"), Title, Tr.Get("Ok"), "", "info") { Owner = this }.ShowDialog();
            // The new process starts only after the user closes the message. Setting DialogResult
            // then closes this dialog, and the caller reads NeedRestart to end this run.
            Process.Start(Assembly.GetEntryAssembly().Location);
            NeedRestart = true;
            DialogResult = true;
        }

        private void lnkBuyOne_Click(object sender, RoutedEventArgs e)
        {
            // The query is appended to HomePage as it stands; an unset HomePage leaves only the
            // query string.
            BaseHelper.OpenUrl(App.AppSetting.HomePage + "?form=software");
        }
    }
}
