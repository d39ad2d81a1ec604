using System.Windows;

namespace Zalrazo
{
    public partial class MainWindow : Window
    {
    }
}
