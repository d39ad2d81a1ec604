/*
 * Shows product name, version and the logged-in user id in a window, marking the id with " (dev)"
 * when the configured current domain equals the dev domain. The Assembly* properties read
 * attributes of the executing assembly, and the constructor uses only the product and version
 * ones. Each key-up is passed to a KonamiSequence, and DataChanged fires when that sequence
 * reports completion.
 */
using Zalrazo.Utilities;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// DataChanged is raised only from Window_KeyUp, with a null sender and an empty EventArgs,
        /// so handlers cannot learn from the arguments which window raised it.
        /// </summary>
        public delegate void DataChangedEventHandler(object sender, EventArgs e);
        public event DataChangedEventHandler DataChanged;

        /// <summary>
        /// One instance lives as long as the window, so progress through the sequence carries over
        /// from one key-up to the next.
        /// </summary>
        private KonamiSequence sequence = new KonamiSequence();

        public About()
        {
            InitializeComponent();

            // Set the title
            this.Title = string.Format("Tentang");

            // Initialize the labels
            ProgramName.Content = AssemblyProduct;
            ProgramVersion.Content = string.Format("Version {0}", AssemblyVersion);

            // Set the Dev or Live stamp
            var isDev = Config.GetValue("CurrentDomainUrl") == Config.GetValue("DevDomainUrl");
            // The stamp follows the user id only when the current domain equals the dev domain.
            string domainStamp = isDev ? " (dev)" : "";

            LoginUserId.Content = Config.GetValue("LoginUserId") + domainStamp;
        }

        public string AssemblyTitle
        {
            get
            {
                // The first title attribute wins; a missing attribute or an empty title falls
                // through to the file name of the assembly's CodeBase.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public string AssemblyVersion
        {
            get
            {
               return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
        }

        public string AssemblyDescription
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key goes to the sequence, and the method returns early unless that key
            // completes it.
            if (!sequence.IsCompletedBy(e.Key))
                return;

            DataChanged?.Invoke(null, new EventArgs());
        }
    }
}
