/*
 * Defines the WPF application class as a partial class whose constructor performs no setup.
 */
namespace PostgisArchiveManager
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media.Animation;
    
    public partial class App : System.Windows.Application 
    {
        public App() {
        }
    }
}
