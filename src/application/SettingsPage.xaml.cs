using System.Windows.Controls;

namespace application
{
    /// <summary>
    /// Its controls are bound two-way to Properties.Settings, which the window saves when it
    /// closes.
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        public SettingsPage() {
            InitializeComponent();
        }
    }
}
