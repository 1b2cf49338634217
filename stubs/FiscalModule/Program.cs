// Runs the fiscal module stand-in until it is stopped: FiscalModule.exe [prefix]
using System;
using System.Threading;

namespace FiscalModule
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:3448/rpc/api/";
            using (new FiscalModuleServer(prefix))
            {
                Console.WriteLine("Fiscal module stand-in listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
