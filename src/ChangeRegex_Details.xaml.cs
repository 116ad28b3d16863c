using System.Windows;
using System.Windows.Controls;

namespace tor2
{
    /// <summary>
    /// Логика взаимодействия для ChangeRegex_Details.xaml
    /// </summary>
    public partial class ChangeRegex_Details : Window
    {
        public ChangeRegex_Details()
        {
            // Loads the XAML layout; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
