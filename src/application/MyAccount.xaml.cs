/*
 * Shows the account's files through SeldalixHistory, which is bound as the list's source so that
 * adding or removing items updates the view; each row's status button raises DeleteFile for that
 * row's file.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace application
{
    public partial class MyAccount : UserControl
    {
        public delegate void DeleteFileEventHandler(Seldalix.File file, ModifierKeys modifierKeys, FrameworkElement sender);

        public event DeleteFileEventHandler DeleteFile;

        /// <summary>
        /// The account's recent files, newest first, as the list shows them.
        /// </summary>
        public ObservableCollection<Seldalix.File> SeldalixHistory { get; } = new ObservableCollection<Seldalix.File>();

        public MyAccount() {
            InitializeComponent();
            lstFiles.ItemsSource = SeldalixHistory;
        }

        private void btnStatus_Click(object sender, RoutedEventArgs e) {
            var button = (Button)sender;
            // The file comes from the button's DataContext, and the held modifier keys are passed
            // on for the handler to act on.
            if (DeleteFile != null) DeleteFile((Seldalix.File)button.DataContext, Keyboard.Modifiers, button);
        }
    }
}
