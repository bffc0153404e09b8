using System;
using System.Windows.Forms;

namespace ConcentradorManager
{
    /// <summary>
    /// Opens the server list screen on an STA thread, which Windows Forms needs.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TelaServidores());
        }
    }
}
