/*
 * Creates the main form and runs the Windows Forms message loop with it, unless command-line
 * processing ends the program first.
 */
using System;
using System.Windows.Forms;

namespace MacEdit
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {                        
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm  NewForm = new MainForm();

            // A true result from ParseCmdLineArgs exits without ever showing the form.
            if (!NewForm.ParseCmdLineArgs())
            {
                Application.Run(NewForm);
            }
        }
    }
}
