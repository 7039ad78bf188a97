/*
 * Starts the Windows Forms installer by enabling visual styles and running Form1 on an STA thread.
 */
using System;
using System.Windows.Forms;
using Components;


namespace install
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
