/*
 * A window that edits which permissions one role holds. On load it fills the grid with every
 * permission, ticks those the role already has, and records each UID's ticked state in a sorted
 * map. Row clicks and header clicks update that map. OK then writes every entry back, adding or
 * deleting the role permission for each key, and closes the window; the close button closes
 * without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data;
using System.Collections.ObjectModel;
using TorvaVex.Functions;

namespace TorvaVex
{
    /// <summary>
    /// PermissionManager.xaml 的互動邏輯
    /// </summary>
    public partial class PermissionManager : Window
    {
        /// <summary>
        /// Header check boxes collected as they load, so one header click can set them all.
        /// </summary>
        private List<CheckBox> headerChecks = new List<CheckBox>();
        private string RoleName = "";
        /// <summary>
        /// Maps a permission UID to whether the role should hold it; OK saves this map, not the
        /// grid. A repeated UID makes Add throw during load.
        /// </summary>
        SortedList<int, bool> data = new SortedList<int, bool>();
        /// <summary>
        /// Largest UID seen during load, used as the upper bound of the select-all loop.
        /// </summary>
        int id = 0;
        public PermissionManager(string roleName)
        {
            InitializeComponent();
            this.RoleName = roleName;
        }

        /// <summary>
        /// Lets the window be dragged by pressing the left button anywhere on it.
        /// </summary>
        void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string error = string.Empty;
            DataGridPermission.ItemsSource = null;
            ObservableCollection<myDataRow> list = new ObservableCollection<myDataRow> ();
            DataTable table = UserManager.GetPermissions(out error);
            List<string> havePermission = UserManager.GetRolePermission(RoleName, out error);
            
            // At this point error holds the message from GetRolePermission, the later of the two
            // calls.
            if (table != null && error == "")
            {
                bool check;
                myDataRow row;

                foreach (DataRow item in table.Rows)
                {
                    // A row starts ticked when the role's permission list contains its
                    // PERMISSION_IDENTIFY value.
                    check = havePermission.Contains(item["PERMISSION_IDENTIFY"].ToString());
                    row = new myDataRow("", "", DateTime.Now, 0, int.Parse(item["UID"].ToString()), "", "", "", item["PERMISSION_NAME"].ToString(), item["PERMISSION_IDENTIFY"].ToString(), check);
                    list.Add(row);
                    data.Add(int.Parse(item["UID"].ToString()), check);
                    // Keeps id as the running maximum; UIDs 3, 7, 5 leave id at 7.
                    id = id < int.Parse(item["UID"].ToString()) ? int.Parse(item["UID"].ToString()) : id;
                }
                DataGridPermission.ItemsSource = list;
            }
        }
        
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string error = string.Empty;
            // Every loaded permission is written, changed or not: ticked keys are added and
            // unticked ones deleted. A failure shows a message and the loop goes on.
            foreach (KeyValuePair<int, bool> item in data)
            {
                if (item.Value)
                {
                    if (!UserManager.AddRolePermission(RoleName, item.Key, out error))
                    {
                        MessageBox.Show(error, "Add Role Permission", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    if (!UserManager.DeleteRolePermission(RoleName, item.Key, out error))
                    {
                        MessageBox.Show(error, "Delete Role Permission", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            Close();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox ch = (CheckBox)sender;
            // The key comes from the ID column text of the row the clicked check box sits in.
            int index = DataGridPermission.Items.IndexOf(ch.DataContext);
            if (index >= 0)
            {
                // Parses the shown text of the first column, so that column must display the UID
                // as an integer.
                int key = int.Parse((DataGridPermission.Columns[0].GetCellContent(DataGridPermission.Items[index]) as TextBlock).Text);
                // A UID not loaded into the map is ignored.
                if (data.ContainsKey(key))
                {
                    data[key] = ch.IsChecked.Value;
                }
            }
        }

        private void CheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox headerCheckBox = (CheckBox)sender;
            headerChecks.Add(headerCheckBox);
        }

        private void AllCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox rcb = (CheckBox)sender;
                // Sets every tracked header check box to match the clicked one.
                this.headerChecks.ForEach(delegate(CheckBox a)
                {
                    a.IsChecked = rcb.IsChecked;
                });

                // Walks 0 through id and skips numbers that are not keys; keys 2 and 5 with id 5
                // update only those two entries.
                for (int i = 0; i <= id; i++)
                {
                    int key = i;
                    if (data.IndexOfKey(key) < 0)
                        continue;
                    data[key] = rcb.IsChecked.Value;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
