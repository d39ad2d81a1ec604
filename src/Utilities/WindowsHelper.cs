/*
 * Closes every open window of type Browser, or every open window of type MyMediaPlayer, in the
 * current WPF application. Each method filters Application.Current.Windows by type and closes the
 * matches one by one. Any exception is swallowed, so the caller never learns whether a window
 * stayed open.
 */
using System;
using System.Linq;

namespace Zalrazo.Utilities
{
    public static class WindowsHelper
    {
        public static void CloseBrowserWindows()
        {
            try
            {
                if (System.Windows.Application.Current.Windows.OfType<Browser>().Any())
                {
                    var openWindows = System.Windows.Application.Current.Windows.OfType<Browser>();
                    foreach (Browser window in openWindows)
                    {
                        // A Closing handler on the window can cancel this call, leaving that
                        // window open.
                        window.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void CloseMyMediaPlayerWindows()
        {
            try
            {
                if (System.Windows.Application.Current.Windows.OfType<MyMediaPlayer>().Any())
                {
                    var openWindows = System.Windows.Application.Current.Windows.OfType<MyMediaPlayer>();
                    foreach (MyMediaPlayer window in openWindows)
                    {
                        window.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
