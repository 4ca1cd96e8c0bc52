using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;

namespace application
{
    public partial class App : Application
    {
        /// <summary>
        /// A copy started while another runs hands its arguments to that one over the pipe and
        /// exits; otherwise this copy opens the window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);

            try {
                using (var client = new NamedPipeClientStream(".", application.MainWindow.PipeName, PipeDirection.InOut)) {
                    client.Connect(500);
                    // Quoted, so that ToCommandLineArgs splits paths with spaces back as they were.
                    using (var writer = new BinaryWriter(client)) {
                        writer.Write(string.Join(" ", e.Args.Select(arg => "\"" + arg + "\"")));
                    }
                }
                Shutdown();
                return;
            }
            catch (TimeoutException) { }

            new MainWindow().Show();
        }
    }
}
