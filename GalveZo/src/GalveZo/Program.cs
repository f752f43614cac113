/*
 * Entry point that records three optional command-line values (operation type, year, month) in
 * static fields, then hands control to the service host to run ERPServiceMain.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;


namespace GalveZo
{
    static class Program
    {
        public static int argc;
        public static int iYear;
        public static int iMonth;
        public static string sOpType;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            argc = args.Length;
            // Only exactly three arguments are stored; Convert.ToInt32 throws if the year or month
            // is not numeric, before the service starts.
            if (3 == argc)
            {
                sOpType = args[0];
                iYear = Convert.ToInt32(args[1]);
                iMonth = Convert.ToInt32(args[2]);
            }
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ERPServiceMain() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
