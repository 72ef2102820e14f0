using System.Windows;

namespace WeldeTix
{
    /// <summary>
    /// Shown while the patch server is in maintenance; the maintenance check closes it.
    /// </summary>
    public partial class WndMaintenance : Window
    {
        public WndMaintenance(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }
    }
}
