using System.Windows;

namespace Tao.CustomControl
{
    /// <summary>
    /// The base window of every window and dialog of the program.
    /// </summary>
    public class AppWindow : Window
    {
    }
}
