using System.Windows;

namespace tor2
{
    public partial class App : Application
    {
    }
}
