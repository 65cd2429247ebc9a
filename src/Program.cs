using System;
using System.Windows.Forms;

namespace Collect
{
    /// <summary>
    /// Program entry point. Runs the self-test when it is requested, otherwise shows the MainForm.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The self-test path returns before any Windows Forms setup, so its exit code becomes
            // the process exit code and no window is created.
            if (SelfTest.IsRequested(args))
            {
                return SelfTest.Run();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var form = new MainForm();
            form.ApplyCommandLine(args);
            Application.Run(form);
            return 0;
        }
    }
}
