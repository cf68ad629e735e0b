using System;
using System.Windows.Forms;
using GalriRo.Models;
using RouteSystemManager.Services;

namespace RouteSystemManager
{
    internal static class Startup
    {
        // Sets up the R142 route system and runs until the program list is closed
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            RouteSystemService.AssignType(new R142(TrainType.R142, DivisionType.A, true));
            RouteSystemService.AssignConsist(ConsistType._239_St);
            RouteSystemService.InitializeSystem();
            Application.Run(new ApplicationContext(Application.OpenForms[0]));
        }
    }
}
