using System.Data;

namespace TorvaVex.Functions
{
    /// <summary>
    /// The user-management tab's data: the accounts and the permissions, read again from the
    /// database each time the tab is selected.
    /// </summary>
    public class UserManagement
    {
        public DataTable Users { get; private set; }

        public DataTable Permissions { get; private set; }

        public string ErrorString { get; private set; }

        public void LoadUserData()
        {
            string err;
            Users = UserManager.GetUsers(out err);
            ErrorString = err;
        }

        public void LoadPermissions()
        {
            string err;
            Permissions = UserManager.GetPermissions(out err);
            ErrorString = err;
        }
    }
}
