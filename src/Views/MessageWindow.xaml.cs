using System.Windows;
using Tao.CustomControl;

namespace Tao.Views
{
    /// <summary>
    /// A message with up to two buttons; WindowResultButton tells which one closed it.
    /// </summary>
    public partial class MessageWindow : AppWindow
    {
        /// <summary>The button that closed the window; None when closed any other way.</summary>
        public enum ResultButton
        {
            None,
            Button1,
            Button2
        }

        /// <summary>The button that closed the window.</summary>
        public ResultButton WindowResultButton { get; private set; } = ResultButton.None;

        /// <summary>
        /// Shows Message under Title, with one button for each button text that is not empty.
        /// Icon is "info", "warning" or "error".
        /// </summary>
        public MessageWindow(string Message, string Title, string Button1, string Button2, string Icon)
        {
            InitializeComponent();

            this.Title = Title;
            txtMessage.Text = Message;
            txtIcon.Text = Icon == "error" ? "\u26D4" : Icon == "warning" ? "\u26A0" : "\u2139";
            btnButton1.Content = Button1;
            btnButton1.Visibility = string.IsNullOrEmpty(Button1) ? Visibility.Collapsed : Visibility.Visible;
            btnButton2.Content = Button2;
            btnButton2.Visibility = string.IsNullOrEmpty(Button2) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btnButton1_Click(object sender, RoutedEventArgs e)
        {
            WindowResultButton = ResultButton.Button1;
            Close();
        }

        private void btnButton2_Click(object sender, RoutedEventArgs e)
        {
            WindowResultButton = ResultButton.Button2;
            Close();
        }
    }
}
