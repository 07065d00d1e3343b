using System;
using System.Windows.Forms;

namespace ZAPERTOBHOD
{
    internal static class Program
    {
        /// <summary>
        /// Entry point. Form1's constructor closes the form when the user is not an administrator,
        /// so a disposed form is not run and the program ends quietly.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Form1 form = new Form1();
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
        }
    }
}
