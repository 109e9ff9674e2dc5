using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Examples.Bootstrapper.Resources;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// The engine's managed host loads the assembly named in BootstrapperCore.config and starts this type.
[assembly: BootstrapperApplication(typeof(Examples.Bootstrapper.WixBa))]

namespace Examples.Bootstrapper
{
    public class WixBa : BootstrapperApplication
    {
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        protected override void Run()
        {
            // UI culture follows the regional format culture so the resource strings match the
            // user's locale settings.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            MainResource.Culture = Thread.CurrentThread.CurrentCulture;

            Engine.Log(LogLevel.Verbose, "Launching custom Fabrikam Air Play Installer UX");

            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
            MainViewModel vm = new MainViewModel(this);
            // Detection starts before the window exists; package results are held back until
            // GUIIsActive is set below.
            vm.Bootstrapper.Engine.Detect();
            MainView mainWindow = new MainView(vm);
            // A silent run keeps the window hidden; its Visibility follows vm.Silent, which a
            // failure sets back to Visible.
            if (vm.Silent == Visibility.Visible)
            {
                mainWindow.Show();
            }
            // Setting this runs any ChoosePlan step that detection deferred.
            vm.GUIIsActive = true;
            mainWindow.Closed += delegate(object sender, EventArgs e)
            {
                BootstrapperDispatcher.InvokeShutdown();
            };
            // Blocks until a shutdown is invoked by Exit or by the window closing, then the engine
            // is told to quit with code 0.
            Dispatcher.Run();
            Engine.Quit(0);
        }
    }
}
