// Stand-in, for the tests only, of the WPF members that DbPostGIS.cs and
// Talbenor.PostGIS.Archive.Manager.cs call, so those files compile and run on Linux.
// MessageBox.Show writes its caption and text to the console instead of showing a box.
namespace System.Windows
{
    using System.Reflection;

    public enum MessageBoxButton
    {
        OK
    }

    public enum MessageBoxImage
    {
        Exclamation,
        Stop
    }

    public class Application
    {
        public static Assembly ResourceAssembly
        {
            get { return typeof(Application).Assembly; }
        }
    }

    public static class MessageBox
    {
        public static void Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine("{0}: {1}", caption, messageBoxText);
        }
    }
}

namespace System.Windows.Controls
{
    public class ListView
    {
    }
}
