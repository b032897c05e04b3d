using System;
using System.Windows;
using Tao.Views;

namespace Tao.Helper
{
    /// <summary>
    /// Logs an error and tells the user about it.
    /// </summary>
    public static class ErrorHelper
    {
        /// <summary>
        /// Logs E and shows Message with E's message over Owner, with one OK button.
        /// </summary>
        public static void ShowError(Window Owner, Exception E, string Message)
        {
            LogHelper.WriteLog(typeof(ErrorHelper), E);
            new MessageWindow(Message + Environment.NewLine + E.Message, Tr.Get("MessageTitle"),
                              Tr.Get("Ok"), "", "error") { Owner = Owner }.ShowDialog();
        }
    }
}
