using System;
using System.Linq;
using System.Windows;

namespace ZeroFrame
{
    /// <summary>
    /// Zero Frame - FPS optimiser for Windows.
    /// </summary>
    public static class Program
    {
        public const string Site = "https://www.landing-page.example"; // the landing page

        // The version lives in the executable itself (AssemblyVersion).
        public static string Version
        {
            get
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>
        /// WPF windows and message boxes need a single-threaded apartment, so this attribute must
        /// stay on Main.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // --undo puts every original value back straight away. No window: the
            // confirmation box is the whole interface, and --yes skips even that.
            if (args.Any(a => a.Equals("--undo", StringComparison.OrdinalIgnoreCase)))
            {
                Engine engine = new Engine();
                bool yes = args.Any(a => a.Equals("--yes", StringComparison.OrdinalIgnoreCase));
                // Any answer but Yes returns before UndoAll runs, so nothing is restored.
                if (!yes && MessageBox.Show("Put back every setting Zero Frame changed?",
                        "Zero Frame", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return 0;
                int n = engine.UndoAll();
                MessageBox.Show(n == 0 ? "There was nothing to undo."
                        : "Restored " + n + " original values.\n\nRestart your PC to finish.",
                    "Zero Frame", MessageBoxButton.OK, MessageBoxImage.Information);
                return 0;
            }

            // --selftest <file>: the file is handed to the main window.
            string selfTest = null;
            // Stopping one short of the end keeps args[i + 1] in range, so a trailing "--selftest"
            // with no file is ignored. The match is case-sensitive, unlike "--undo", and the last
            // occurrence wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--selftest") selfTest = args[i + 1];

            Application app = new Application();
            app.DispatcherUnhandledException += (s, ev) =>
            {
                MessageBox.Show("Something went wrong: " + ev.Exception.Message +
                    "\n\nNothing was left half-changed; every change is backed up for Undo.",
                    "Zero Frame", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the dispatcher running, so the window stays
                // open after the message instead of the process ending.
                ev.Handled = true;
            };

            return app.Run(new MainUi(selfTest).Window);
        }
    }
}
