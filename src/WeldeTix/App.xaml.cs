using System.IO;
using System.Windows;

namespace WeldeTix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Executable's folder with a trailing backslash, so file names append directly.
        /// </summary>
        string currentPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + @"\";
    }
}
