/*
 * Account options page that fills two labels once, at construction. One shows the user id stored
 * in configuration under LoginUserId, and the other shows the machine GUID of the first Account in
 * the entity store. Each label is collapsed instead when its value is missing or empty.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Zalrazo.OptionsControls
{
    /// <summary>
    /// Interaction logic for UserAccountOptionsControl.xaml
    /// </summary>
    public partial class UserAccountOptionsControl : UserControl
    {
        public UserAccountOptionsControl()
        {
            InitializeComponent();

            string userId = Utilities.Config.GetValue("LoginUserId");

            if (string.IsNullOrEmpty(userId))
                UserIdText.Visibility = Visibility.Collapsed;
            else
                UserIdText.Content = userId;

            // The context is disposed right after this single query, so the labels hold copies and
            // don't update later.
            using (ZalrazoEntity zalrazoEntity = new ZalrazoEntity(Utilities.Config.GetValue("EntityName")))
            {
                Account account = zalrazoEntity.Accounts.FirstOrDefault();
                if (account == null)
                    LoginIdText.Visibility = Visibility.Collapsed;
                else
                    LoginIdText.Content = account.MachineGuid;
            }
        }
    }
}
