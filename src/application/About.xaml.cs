/*
 * Fills the About panel's version label with the running assembly's version number.
 */
using System.Reflection;
using System.Windows.Controls;

namespace application
{
    public partial class About : UserControl
    {
        public About() {
            InitializeComponent();
            lblVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
