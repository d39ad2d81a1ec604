/*
 * Holds one Dashboard reference and one thread reference in static fields shared by the whole app;
 * CloseDashboard clears only the Dashboard reference and leaves the stored thread as it is.
 */
namespace Zalrazo.Utilities
{
    public static class DashboardManager
    {
        public static Dashboard dashboard;
        static System.Threading.Thread dashboardThread;
        public static System.Threading.Thread DashboardThread
        {
            get
            {
                return dashboardThread;
            }
            set
            {
                dashboardThread = value;
            }
        }

        public static void CloseDashboard()
        {
            dashboard = null;
        }
    }
}
