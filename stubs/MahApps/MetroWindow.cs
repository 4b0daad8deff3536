// Stands in for MahApps.Metro's styled window (not served here for this build): a plain WPF window.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
