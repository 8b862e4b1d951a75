/*
 * Starts the WinForms application as a single instance. A named mutex keyed on the product name
 * admits one running copy, and a second launch only writes a trace line and exits.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace FentaDex
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            //2重起動を許さない。
            using (Mutex singletonProcess = new Mutex(false, Application.ProductName))
            {
                // WaitOne(0) tests for ownership without waiting. The mutex stays held until Run
                // returns and the using block disposes it.
                if (singletonProcess.WaitOne(0, false))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new FentaDex());
                }
                else
                {
                    Logger.WriteTraceLog("Double launch wasn't allowed");
                }
            }
        }
    }
}
