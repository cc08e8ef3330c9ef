/*
 * Starts the app with no window. BusinessLogic gets the assembly version and its services, and
 * Application.Run with no form keeps this STA thread pumping messages for the notification popup.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using SEA.App.Services;

namespace SEA.App
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var businessLogic = new BusinessLogic(new NotificationService(), new DataDogService(), version);
            businessLogic.Start();
            Application.Run();
        }
    }
}
