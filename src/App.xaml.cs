using System.Windows;

namespace EasyBLE
{
    public partial class App : Application
    {
    }
}
