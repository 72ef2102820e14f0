using System.Windows;

namespace WeldeTix
{
    /// <summary>
    /// Tells the user that the maintenance of the patch server is over.
    /// </summary>
    public partial class WndMessage : Window
    {
        public WndMessage(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        private void Button_Click(object sender, RoutedEventArgs e) => Close();
    }
}
