using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace application
{
    public partial class MenuBar : UserControl
    {
        public enum Side
        {
            Left,
            Right
        }

        public MenuBar() {
            InitializeComponent();
        }

        /// <summary>
        /// The icon is a glyph of an icon font that the project does not ship, so it is shown as
        /// plain text before the label.
        /// </summary>
        public Button AddButton(string icon, string text, RoutedEventHandler click, Side side) {
            var button = new Button {
                Content = icon + " " + text,
                ToolTip = text,
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            button.Click += click;

            (side == Side.Left ? spLeft : spRight).Children.Add(button);
            return button;
        }

        public void SetActiveButton(Button button, Color colour) {
            foreach (Button other in spLeft.Children.OfType<Button>().Concat(spRight.Children.OfType<Button>())) {
                other.Background = Brushes.Transparent;
            }

            button.Background = new SolidColorBrush(colour);
        }
    }
}
