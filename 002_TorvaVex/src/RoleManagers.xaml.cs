using System;
using System.Windows;
using System.Windows.Input;

using TorvaVex.Functions;
namespace TorvaVex
{
    /// <summary>
    /// Adds or edits a role (name, remark) or a permission (name, identify) for the user
    /// management pages of the main window, which reload their grid when DialogResult is true.
    /// </summary>
    public partial class RoleManagers : Window
    {
        /// <summary>
        /// The title picks the mode: "New Role", "Edit Role", "New Permission" or "Edit
        /// Permission". Editing keeps the name, by which UserManager finds the row.
        /// </summary>
        public RoleManagers(String title, String name, String remark)
        {
            InitializeComponent();
            lblTitle.Content = title;
            // A permission's second value is the identifier the program checks.
            if (title.EndsWith("Permission")) lRemark.Content = "Identify";
            if (title.StartsWith("Edit"))
            {
                txtName.IsReadOnly = true;
                txtName.Text = name;
                txtRemark.Text = remark;
            }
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
            bool written = false;
            switch (lblTitle.Content.ToString())
            {
                case "New Role":
                    written = UserManager.AddRole(txtName.Text, txtRemark.Text, out strErr);
                    break;
                case "Edit Role":
                    written = UserManager.EditRole(txtName.Text, txtRemark.Text, out strErr);
                    break;
                case "New Permission":
                    written = UserManager.AddPermission(txtName.Text, txtRemark.Text, out strErr);
                    break;
                case "Edit Permission":
                    written = UserManager.EditPermission(txtName.Text, txtRemark.Text, out strErr);
                    break;
            }
            if (written)
            {
                MessageBox.Show("Write OK!");
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(strErr, lblTitle.Content.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
