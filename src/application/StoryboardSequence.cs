using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;

namespace application
{
    /// <summary>
    /// Plays storyboards from the application's resources one after another, each on its own
    /// element, then calls the completed handler given to Begin.
    /// </summary>
    public class StoryboardSequence
    {
        private readonly List<KeyValuePair<FrameworkElement, string>> _steps = new List<KeyValuePair<FrameworkElement, string>>();

        public void Add(FrameworkElement element, string storyboardKey) {
            _steps.Add(new KeyValuePair<FrameworkElement, string>(element, storyboardKey));
        }

        public void Begin() {
            Begin(null);
        }

        public void Begin(EventHandler completed) {
            Play(0, completed);
        }

        private void Play(int index, EventHandler completed) {
            if (index == _steps.Count) {
                if (completed != null) completed(this, EventArgs.Empty);
                return;
            }

            FrameworkElement element = _steps[index].Key;
            // A copy each time, so the Completed handler is not left on the shared resource.
            var storyboard = ((Storyboard)element.FindResource(_steps[index].Value)).Clone();
            storyboard.Completed += (sender, e) => Play(index + 1, completed);
            storyboard.Begin(element);
        }
    }
}
