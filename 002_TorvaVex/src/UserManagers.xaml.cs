/*
 * A dialog for creating or editing a user account, whose mode is set by the title passed to the
 * constructor. On load it fetches roles from UserManager.GetRoles into a list keyed by role UID
 * and shows their names in a combo box. Every edit to the name, either password box or the role
 * reruns one validation routine, which toggles the inputs and the OK button and shows status text.
 * OK maps the chosen role name back to its UID and calls AddUser or EditUser, closing with
 * DialogResult true on success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;

using TorvaVex.Functions;
namespace TorvaVex
{
    /// <summary>
    /// UserManagers.xaml 的互動邏輯
    /// </summary>
    public partial class UserManagers : Window
    {
        private StringBuilder infoText = new StringBuilder();
        private String Account = "";
        private String RoleName = "";
        /// <summary>
        /// Sorted by UID, so the combo box lists names in UID order and one index yields both a
        /// name and its UID.
        /// </summary>
        private SortedList<int,String> RoleNameList;
        public UserManagers(String title ,String name,String rolename)
        {
            InitializeComponent();
            lblTitle.Content = title;
            // The title decides the mode here and again in btnOK_Click; only "Edit User" locks the
            // name and keeps the current role name for preselection.
            if (title == "Edit User")
            {
                txtUserName.IsReadOnly = true;
                Account = name;
                txtUserName.Text = Account;
                RoleName = rolename;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            String strErr = string.Empty;

            cbxGrant.ItemsSource = null;
            RoleNameList = new SortedList<int, String>();
            DataTable dtResult =  UserManager.GetRoles(out strErr);
            if (strErr == "")
            {
                foreach (DataRow row in dtResult.Rows)
                {
                    // SortedList.Add throws if two rows share a UID, and the UID text must parse
                    // as an int.
                    RoleNameList.Add(int.Parse(row["UID"].ToString()), row["ROLE_NAME"].ToString());
                }
                cbxGrant.ItemsSource = RoleNameList.Values;
                // IndexOfValue gives -1 when RoleName matches no role, as with the empty name of a
                // new account, so nothing is selected and OK stays disabled.
                cbxGrant.SelectedIndex = RoleNameList.IndexOfValue(RoleName);
            }

            // Validation runs once here so the inputs and OK start in the right state before any
            // typing.
            UserDataChanged();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string strErr = string.Empty;

            // Finding the selected name's index lets Keys[i] supply the matching UID to the add or
            // edit call.
            for (int i = 0; i < RoleNameList.Count; i++)
            {
                if (RoleNameList.Values[i] == cbxGrant.SelectedItem.ToString())
                {
                    if (lblTitle.Content.ToString() == "New Account")
                    {
                        if (TorvaVex.Functions.UserManager.AddUser(txtUserName.Text, RoleNameList.Keys[i], tbPassword.Password, out strErr))
                        {
                            MessageBox.Show("Write OK!");
                            this.DialogResult = true;
                        }
                        else
                        {
                            MessageBox.Show(strErr, "Add User", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else if (lblTitle.Content.ToString() == "Edit User")
                    {
                        if (TorvaVex.Functions.UserManager.EditUser(txtUserName.Text, RoleNameList.Keys[i], tbPassword.Password,out strErr))
                        {
                            MessageBox.Show("Write OK!");
                            this.DialogResult = true;
                        }
                        else
                        {
                            MessageBox.Show(strErr, "Edit User", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }            
        }

        #region  前端檢核
        private void UserDataChanged(object sender, TextChangedEventArgs e)
        {
            UserDataChanged();
        }

        private void UserDataChanged(object sender, RoutedEventArgs e)
        {
            UserDataChanged();
        }

        private void UserDataChanged()
        {
            // Clears the shared buffer so messages from the previous check don't pile up.
            infoText.Length = 0;

            // 檢查用戶名長度
            bool nameOk = false;
            Regex rx = new Regex("^[一-龥]+$");
            // A trimmed name made only of characters in the 一 to 龥 range needs 2 characters, and
            // any other name needs 4; "abc" fails, which keeps the password box disabled.
            if (rx.IsMatch(txtUserName.Text.Trim()))
            {
                //中文
                nameOk = (txtUserName.Text.Trim().Length >= 2);
            }
            else
            {
                nameOk = (txtUserName.Text.Trim().Length >= 4);
            }
            // 檢查密碼長度
            bool passwordTooShort = (tbPassword.Password.Length < 6);

            // 檢查密碼安全度
            bool passwordWeak = passwordTooShort;

            // 檢查兩次密碼輸入是否一致
            bool passwordOk = (passwordWeak == false) && (tbPassword.Password == tbConfirmPassword.Password);

            if(nameOk==false)
                infoText.AppendLine("Name to short");

            // Only one password message shows, tested in this order; with "12345" the too-short
            // case is reported.
            if (passwordOk)
                infoText.AppendLine("Password ok");
            else if (passwordTooShort)
                infoText.AppendLine("Password to short");
            else if (passwordWeak)
                infoText.AppendLine("Password poor");
            else
                infoText.AppendLine("Passwords different");

            bool userDataOk = nameOk && passwordOk;

            tbPassword.IsEnabled = nameOk;
            // The confirm box stays disabled until the password reaches 6 characters.
            tbConfirmPassword.IsEnabled = !passwordWeak;
            btnOK.IsEnabled =  userDataOk && (cbxGrant.SelectedIndex >= 0); // 是否允許按下「登錄」按鈕

            lblTextInfo.Content = infoText.ToString();
        }
        #endregion

        /// <summary>
        /// Role changes rerun validation because OK also requires a selected role.
        /// </summary>
        private void cbxGrant_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UserDataChanged();
        }

    }
}
