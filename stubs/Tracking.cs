// Stand-in for the usage-tracking service, which cannot be had here: each event that the window
// reports is written to Trace instead of being sent.
using System.Diagnostics;

namespace application
{
    public class Tracking
    {
        public void TrackUser(Seldalix.User user) {
            Trace.WriteLine($"Tracking: user {user.UserID} signed in on the {user.Plan} plan");
        }

        public void TrackUpload(Seldalix.File file, string method) {
            Trace.WriteLine($"Tracking: {file.Size} bytes uploaded by {method} as {file.ID}");
        }
    }
}
