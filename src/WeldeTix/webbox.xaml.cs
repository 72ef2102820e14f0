using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace WeldeTix
{
    /// <summary>
    /// The side slider: a web page shown in a window of its own over its placement target.
    /// </summary>
    public partial class Webbox : Window
    {
        public WebBrowser WebBrowser => _webBrowser;

        FrameworkElement _placementTarget;

        /// <param name="placementTarget">The element that the window lies over.</param>
        /// <param name="owner">Handle of the window that owns this one.</param>
        public Webbox(FrameworkElement placementTarget, IntPtr owner)
        {
            InitializeComponent();
            this._placementTarget = placementTarget;
            new WindowInteropHelper(this).Owner = owner;

            MainWindow.webboxHost = Window.GetWindow(placementTarget);
            // Follows the launcher and the target, and is placed whenever it is shown.
            MainWindow.webboxHost.LocationChanged += (sender, e) => OnSizeLocationChanged();
            this._placementTarget.SizeChanged += (sender, e) => OnSizeLocationChanged();
            IsVisibleChanged += (sender, e) => OnSizeLocationChanged();
        }

        private void OnSizeLocationChanged() => Aibatt.PlaceOver(this, _placementTarget, MainWindow.webboxHost);
    }
}
