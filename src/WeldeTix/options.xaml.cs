using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace WeldeTix
{
    /// <summary>
    /// Settings dialog: the game's screen size in its settings file.
    /// </summary>
    public partial class Options : Window
    {
        IniFile settings;

        /// <param name="currentPath">The launcher's folder, with a trailing backslash.</param>
        public Options(string currentPath)
        {
            InitializeComponent();
            string fileName = currentPath + MainWindow.configFileName;
            // IniFile creates the file but not its folder, which a new install may not have yet.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            settings = new IniFile(fileName);

            string width = settings.IniReadValue("option", "width");
            string height = settings.IniReadValue("option", "height");
            resolutionBox.ItemsSource = MainWindow.availResolutions.Select(r => r.displayName);
            resolutionBox.SelectedIndex = Array.FindIndex(MainWindow.availResolutions,
                r => r.width.ToString() == width && r.height.ToString() == height);
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            if (resolutionBox.SelectedIndex >= 0)
            {
                MainWindow.Resolution resolution = MainWindow.availResolutions[resolutionBox.SelectedIndex];
                settings.IniWriteValue("option", "width", resolution.width.ToString());
                settings.IniWriteValue("option", "height", resolution.height.ToString());
            }
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
