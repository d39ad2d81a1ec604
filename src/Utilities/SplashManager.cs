/*
 * Shows a splash window on a thread of its own and closes it from another thread. CloseSplash
 * expects ShowSplash to be running on SplashThread, because it reaches the window through that
 * thread's dispatcher. ShowSplash creates the window, sets the wait cursor and then blocks in
 * Dispatcher.Run. It stays blocked until CloseSplash closes the window on that dispatcher and
 * shuts the dispatcher down.
 */
using System;

namespace Zalrazo.Utilities
{
    public static class SplashManager
    {
        private static AnimatedSplashScreen splash;

        public static AnimatedSplashScreen Splash
        {
            get { return splash; }
            set { splash = value; }
        }

        private static System.Threading.Thread splashThread;

        public static System.Threading.Thread SplashThread
        {
            get { return splashThread; }
            set { splashThread = value; }
        }


        public static void ShowSplash()
        {
            if (splash == null)                    
                splash = new AnimatedSplashScreen();

            if (splash != null)
            {
                splash.Show();

                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            }

            // Runs this thread's message loop so the splash keeps rendering. The call returns only
            // after CloseSplash calls InvokeShutdown.
            System.Windows.Threading.Dispatcher.Run();
        }

        public static void CloseSplash()
        {
            System.Windows.Input.Mouse.OverrideCursor = null;

            // The splash thread may not have made the splash yet; wait for it so that it is closed.
            while (splash == null && splashThread != null && splashThread.IsAlive)
                System.Threading.Thread.Sleep(10);

            if (splash != null)
            {
                System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.FromThread(splashThread);
                // Invoke is synchronous, so the window is closed and disposed before the field is
                // cleared below.
                dispatcher.Invoke(() =>
                {
                    splash.Close();
                    if (splash is IDisposable)
                        (splash as IDisposable).Dispose();
                });

                // Cleared so that a later ShowSplash builds a fresh window instead of reusing a
                // closed one.
                splash = null;

                dispatcher.InvokeShutdown();
            }
        }
    }
}
