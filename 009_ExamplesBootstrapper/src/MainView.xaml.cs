/*
 * Hosts the installer window and lets the view model grey out or restore the window's system-menu
 * close item from any thread. The constructor builds two handlers and subscribes them to the view
 * model's static DisableClose and EnableClose events. The Closing handler removes them again.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Examples.Bootstrapper;

namespace Examples.Bootstrapper
{
    public partial class MainView : Window
    {
        /// <summary>
        /// Kept in fields so MainView_OnClosing can remove the exact delegate instances added in
        /// the constructor. A fresh anonymous delegate would not match, so the old handler would
        /// stay subscribed to the static event.
        /// </summary>
        private readonly EventHandler _disabledClose;
        private readonly EventHandler _enableClose;

        public MainView(MainViewModel viewModel)
        {
            InitializeComponent();
            _disabledClose = delegate 
            {
                // The events are raised from thread-pool and timer threads, so the menu call is
                // marshalled synchronously onto the dispatcher that owns the window handle.
                Dispatcher.Invoke(DispatcherPriority.Normal,
                         new Action(
                             delegate
                             {
                                 var interop = new WindowInteropHelper(this);
                                 IntPtr hMenu = NativeMethods.GetSystemMenu(interop.Handle, false);
                                 /*Disable Close Button*/
                                 NativeMethods.EnableMenuItem(hMenu, 0xF060, 1u);
                             }));
            };
            _enableClose = delegate
            {
                Dispatcher.Invoke(DispatcherPriority.Normal,
                                  new Action(
                                      delegate
                                      {
                                          WindowInteropHelper interop = new WindowInteropHelper(this);
                                          IntPtr hMenu = NativeMethods.GetSystemMenu(interop.Handle, false);
                                          /*Enable Close Button*/
                                          NativeMethods.EnableMenuItem(hMenu, 0xF060, 0u);
                                      }));
            };

            MainViewModel.DisableClose += _disabledClose;
            MainViewModel.EnableClose += _enableClose;

            DataContext = viewModel;
        }

        private void MainView_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainViewModel.DisableClose -= _disabledClose;
            MainViewModel.EnableClose -= _enableClose;
        }
    }
}
