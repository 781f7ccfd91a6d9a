using System.Windows;

namespace SuperVpn
{
    public partial class MainWindow : Window
    {
    }
}
