/*
 * Helper loader process: runs a Loader's messenger loop on an STA thread for the file named in
 * args[0], with quotes stripped, and polls every 100 ms until the parent process whose id is
 * args[1] exits or the loop ends, then kills itself.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Diagnostics;

namespace WELLEVIK
{
    class Program
    {
        public static string Path { get=> System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0) return;
            // Throws if the parent has already exited or args[1] is not an integer.
            var process = Process.GetProcessById(int.Parse(args[1]));
            // Recovery is on only when args[2] parses to exactly 1.
            bool recovery = int.Parse(args[2]) == 1;
            var th1 = new Thread(()=>
            {
                var loader = new Loader(args[0].Replace("\"", ""), recovery);
                loader.Messenger();
            });
            th1.SetApartmentState(ApartmentState.STA);
            th1.Start();

            while (!process.HasExited && th1.IsAlive)
            {
                Thread.Sleep(100);
            }
            if (th1.IsAlive)
            {
                th1.Abort();
            }
            try 
            {
                Process.GetCurrentProcess().Kill();
            }
            catch { }
        }
    }
}
