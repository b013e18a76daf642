/*
 * Entry point that starts the Windows Forms UI and runs Form1 on the STA thread until that form
 * closes.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.IO.Ports;

namespace WindowsFormsApplication4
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
            // Must be called before any window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
