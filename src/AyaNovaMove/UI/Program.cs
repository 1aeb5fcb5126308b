using System;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    static partial class Program
    {
        /// <summary>
        /// No arguments, or --window with an optional AyaNova 7 folder: the window. Anything else
        /// is a console command, whose exit code is returned.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] == "--window")
            {
                string folder = args.Length > 1 ? args[1] : null;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MoveWindow(folder));
                return 0;
            }
            return RunConsole(args);
        }
    }
}
