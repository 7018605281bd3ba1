/*
 * Starts the Windows Forms app by validating the license through the provider declared on Program,
 * setting rendering defaults, then running Form1 as the main window.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Licensing;

namespace QSyncCalDav
{
    [LicenseProvider(typeof(EmbeddedLicenseProvider))]
    static class Program
    {
        public static Form1 TheMainForm;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // A missing license makes this throw, ending startup before any window exists.
            LicenseManager.Validate(typeof(Program));

            Application.EnableVisualStyles();

            // This must run before any window is created, so it comes before Form1 is built.
            Application.SetCompatibleTextRenderingDefault(false);

            TheMainForm = new Form1();
                Application.Run(TheMainForm);

        }
    }
}
