using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace WeldeTix
{
    /// <summary>
    /// Логика взаимодействия для aibatt.xaml
    /// </summary>
    public partial class Aibatt : Window
    {
        public System.Windows.Controls.Image Image => _aibatt;

        FrameworkElement _placementTarget;
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Aibatt"/>.
        /// </summary>
        /// <param name="placementTarget">Элемент, к которому привязывается окно.</param>
        public Aibatt(FrameworkElement placementTarget)
        {
            InitializeComponent();

            // Kept hidden until the first placement below, so it never shows at a stale position.
            _aibatt.Visibility = Visibility.Hidden;
            this._placementTarget = placementTarget;

            MainWindow.aibattHost = Window.GetWindow(placementTarget);
            MainWindow.aibattHost.LocationChanged += delegate (object? sender, EventArgs e) { OnSizeLocationChanged(); }; // Присоединяемся к LocationChanged родителя.
            this._placementTarget.SizeChanged += (object sender, SizeChangedEventArgs e) => OnSizeLocationChanged();     // Присоединяемся к SizeChanged ассоциированного элемента.

            // Присоединяемся к IsVisibleChanged родителя.

            MainWindow.aibattHost.IsVisibleChanged += async delegate (object? s, DependencyPropertyChangedEventArgs e)
            {
                if (MainWindow.aibattHost.IsVisible)
                {
                    // The overlay is owned only while the host is visible, so it stays above the
                    // host.
                    Owner = MainWindow.aibattHost;
                    await Task.Delay(300);
                    Show();

                    Point p = _placementTarget.TranslatePoint(new(), Owner);
                    Point actualSize = new(_placementTarget.ActualWidth, _placementTarget.ActualHeight);
                    var source = (HwndSource)PresentationSource.FromVisual(Owner);
                    CompositionTarget compositionTarget = source.CompositionTarget;

                    // TransformToDevice turns device-independent units into pixels; at 144 DPI a
                    // 200 by 40 element becomes 300 by 60.
                    p = compositionTarget.TransformToDevice.Transform(p);
                    actualSize = compositionTarget.TransformToDevice.Transform(actualSize);

                    MainWindow.POINT po = new(p);
                    MainWindow.ClientToScreen(source.Handle, ref po);
                    MainWindow.POINT size = new(actualSize);
                    MainWindow.MoveWindow(((HwndSource)PresentationSource.FromVisual(this)).Handle, po.X, po.Y, size.X, size.Y, true);
                    _aibatt.Visibility = Visibility.Visible;
                }
                else Owner = null;
            };
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // base.OnClosing lets handlers cancel; the owner is closed only when the overlay
            // really closes, and BeginInvoke defers that until this close finishes.
            if (!e.Cancel) // Обработчику может быть нужно Отменить закрытие контекста.
            {
                // WM_DESTROY сообщение не будет отправлено в приложение, если окно Контекста закрыто.
                Dispatcher.BeginInvoke(() => { Owner?.Close(); });
            }
        }



        // Вызывается при изменении положения родителя или размера ассоциированного элемента.
        private void OnSizeLocationChanged() => PlaceOver(this, _placementTarget, Owner);

        /// <summary>
        /// Moves window over placementTarget, which host holds; Webbox is placed the same way.
        /// </summary>
        internal static void PlaceOver(Window window, FrameworkElement placementTarget, Window host)
        {
            // The host is null while Aibatt's owner is hidden and the window may have no handle
            // yet; any failure just skips this reposition.
            try
            {
                Point transformedPoint = placementTarget.TranslatePoint(new(), host);
                Point actualSize = new(placementTarget.ActualWidth, placementTarget.ActualHeight);
                var source = (HwndSource)PresentationSource.FromVisual(host);
                CompositionTarget compositionTarget = source.CompositionTarget;

                transformedPoint = compositionTarget.TransformToDevice.Transform(transformedPoint);
                actualSize = compositionTarget.TransformToDevice.Transform(actualSize);

                MainWindow.POINT p = new(transformedPoint);
                MainWindow.ClientToScreen(source.Handle, ref p);

                MainWindow.POINT size = new(actualSize);
                MainWindow.MoveWindow(((HwndSource)PresentationSource.FromVisual(window)).Handle, p.X, p.Y, size.X, size.Y, true);
            }
            catch { }
        }

        /// <summary>
        /// Dragging the image moves the owner; LocationChanged then brings the overlay along.
        /// </summary>
        private void _aibatt_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Owner.DragMove();
    }
}
