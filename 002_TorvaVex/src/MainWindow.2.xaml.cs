/*
 * Handles the main window's events for four areas: searching stored test reports, account and role
 * administration, editing translation texts, and drawing one voltage tile per battery cell. A
 * search loads ReportManager.ReportInfoList, copies it in the same order into localDataSource, and
 * pageControl_PageChanged shows one page of it; btnPrint_Click relies on that shared order to turn
 * the selected grid row back into a report. The date pickers and text boxes feed
 * SetVisibilityFromState, which decides whether Search is enabled. Each admin tab handler reloads
 * its own grid, and the dialogs call it again after a successful change. The translation combo
 * boxes share ListTextkey, which is reloaded for the current language and group whenever either of
 * them changes.
 */
using NLog;
using TorvaVex.Functions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only the frame, barcode and battery-type text and the two dates go to
        /// ReportManager.LoadReport; on success every returned report becomes one grid row and page
        /// 1 is shown, on failure the returned message is shown.
        /// </summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string strMsg = string.Empty;
                // The grid and localDataSource are cleared before loading, so a failed or empty
                // search leaves no rows from the previous search on screen.
                DataGridView.ItemsSource = null;
                localDataSource = new ObservableCollection<myDataRow>();
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MaxValue;
                // The date range is used only when both pickers hold a date; with one or none,
                // MinValue and MaxValue are passed, so a single chosen date has no effect on the
                // search.
                if (DatePickerStartDate.SelectedDate.HasValue && DatePickerEndDate.SelectedDate.HasValue)
                {
                    startDate = DatePickerStartDate.SelectedDate.Value;
                    endDate = DatePickerEndDate.SelectedDate.Value;
                }
                if (ReportManager.LoadReport(txtframe.Text.Trim(), txtBarcode.Text.Trim(), txtbatteryType.Text.Trim(), startDate, endDate, out strMsg))
                {
                    foreach (ReportInfo info in ReportManager.ReportInfoList)
                    {
                        // Only the report name, frame number, creation time and pass flag are
                        // filled; the other arguments are the placeholder values the admin grids
                        // use for their own fields. The rows keep the order of ReportInfoList,
                        // which btnPrint_Click needs to find a row's report by position.
                        myDataRow thisrow = new myDataRow(info.ReportName, info.FrameNr,info.CreateTime, info.IsPassed, 0,
                                                          "", "", "",
                                                          "", "", false);
                        localDataSource.Add(thisrow);
                    }
                    if (localDataSource.Count > 0)
                    {
                        lblNodata.Visibility = Visibility.Hidden;
                        // The record count must be set before the page is set, and the page
                        // handler is then called directly because it reads only pageControl and
                        // localDataSource, never its null arguments.
                        this.pageControl.RecordCount = localDataSource.Count;
                        this.pageControl.Page = 1;
                        this.pageControl_PageChanged(null, null);
                    }
                    else
                    {
                        lblNodata.Visibility = Visibility.Visible;
                    }

                }
                else
                {
                    MessageBox.Show(strMsg, "Search Records", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message, "Search Records", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// If the new start falls after the end, the end is moved to 23:59:59 on the start's day.
        /// That assignment raises the end picker's handler, which finds start before end and leaves
        /// the start alone.
        /// </summary>
        private void DatePickerStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {

            if (DatePickerStartDate.SelectedDate != null && DatePickerEndDate.SelectedDate != null)
            {
                if (DatePickerStartDate.SelectedDate > DatePickerEndDate.SelectedDate)
                {
                    DateTime theDate = DatePickerStartDate.SelectedDate.Value;
                    DatePickerEndDate.SelectedDate = new DateTime(theDate.Year, theDate.Month, theDate.Day, 23, 59, 59);
                }
            }
            SetVisibilityFromState();
        }

        /// <summary>
        /// If the start is on or after the new end, the start picker's text is emptied, which
        /// clears the start date. With no start, the date check in SetVisibilityFromState disables
        /// Search unless a text filter is usable.
        /// </summary>
        private void DatePickerEndDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DatePickerEndDate.SelectedDate != null)
            {
                if (DatePickerStartDate.SelectedDate != null && DatePickerEndDate.SelectedDate != null)
                {
                    if (DatePickerStartDate.SelectedDate >= DatePickerEndDate.SelectedDate)
                    {
                        DatePickerStartDate.Text = "";
                    }
                }
            }
            SetVisibilityFromState();
        }

        /// <summary>
        /// Search按钮的激活状态需强制检查当前时间是都满足
        /// </summary>
        private void SetVisibilityFromState()
        {
            //先检查三个输入框的值。
            TextBlockState.Text = "";
            // This branch is taken only when no text filter is usable. Search is enabled at once
            // when the frame box is non-empty or the barcode or battery type has at least four
            // characters. Example: frame empty, barcode "AB", battery type empty gives the barcode
            // message and a disabled button, while the same barcode with a frame number enables
            // Search.
            if ((txtframe.Text.Trim() == string.Empty) &&
                ((txtBarcode.Text.Trim() == string.Empty) || (txtBarcode.Text.Trim().Length < 4))
                && ((txtbatteryType.Text.Trim() == string.Empty) || (txtbatteryType.Text.Trim().Length < 4)))
            {
                if (txtBarcode.Text.Trim() != string.Empty && txtBarcode.Text.Trim().Length < 4)
                {
                    // The Tag of the text box names the field at the start of the message, and
                    // Ot.Gtm is given the error group, a key and English text for the rest. The
                    // barcode is checked before the battery type, so only one message is shown at
                    // a time.
                    TextBlockState.Text = txtBarcode.Tag + Ot.Gtm(Tg.CE_Errors, "LengthTooShort", @" is too short.");
                    btnSearch.IsEnabled = false;
                    return;
                }
                if (txtbatteryType.Text.Trim() != string.Empty && txtbatteryType.Text.Trim().Length < 4)
                {
                    TextBlockState.Text = txtbatteryType.Tag + Ot.Gtm(Tg.CE_Errors, "LengthTooShort", @" is too short.");
                    btnSearch.IsEnabled = false;
                    return;
                }
                //查询开始和结束时间不能操作365天
                EnableSearchButtonIfTimeRangeOk(365);

            }
            else
            {
                btnSearch.IsEnabled = true;
            }
        }
        /// <summary>
        /// 设置查询所能容忍的时间段，当查询时间超过此时间时，不能查询
        /// </summary>
        /// <param name="TotalDays">容忍天数</param>
        private void EnableSearchButtonIfTimeRangeOk(double TotalDays)
        {
            // Search is enabled only when both dates are set, the start is strictly before the
            // end, and the span is under TotalDays. Example with 365: midnight on day 1 to
            // 23:59:59 on day 365 is about 364.99 days and enables it; one day later gives about
            // 365.99 and disables it.
            bool flag = false;
            if (DatePickerStartDate.SelectedDate != null && DatePickerEndDate.SelectedDate != null)
            {
                if (DatePickerStartDate.SelectedDate < DatePickerEndDate.SelectedDate)
                {
                    TimeSpan span = (DatePickerEndDate.SelectedDate.Value - DatePickerStartDate.SelectedDate.Value);
                    if (span.TotalDays < TotalDays) flag = true;
                }
            }
            if (!flag)
                btnSearch.IsEnabled = false;
            else
                btnSearch.IsEnabled = true;
        }
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            // The row's place among the page's own rows, which a column sort of the grid's view
            // leaves in their order.
            int rowindex = ((ObservableCollection<myDataRow>)DataGridView.ItemsSource)?.IndexOf(DataGridView.SelectedItem as myDataRow) ?? -1;
            // A value of -1 means no row is selected or the grid has no source, and then nothing
            // is exported.
            if (rowindex >= 0)
            {
                // The page offset turns the row's place on the page into its place in
                // ReportInfoList. Example: PageSize 20, Page 3 and row 4 on the page give 40 + 4 =
                // 44. This only holds while ReportInfoList is unchanged since the search that
                // filled the grid.
                int iReportInfoIndex = ((pageControl.Page - 1) * pageControl.PageSize) + rowindex;
                Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
                sfd.FileName = ReportManager.ReportInfoList[iReportInfoIndex].ReportName;
                sfd.DefaultExt = ".pdf";
                sfd.Filter = "PDF Documents(.pdf)|*.pdf";
                // 弹出保存对话框
                if (sfd.ShowDialog() == true)
                {
                    // 获取文件路径
                    string fileName = sfd.FileName;
                    // The report's stored bytes are wrapped in a memory stream, and
                    // TestFunction.MemoryStreamToPDF writes them to the path the user chose.
                    MemoryStream ms = new MemoryStream(ReportManager.ReportInfoList[iReportInfoIndex].TheData);
                    TestFunction.MemoryStreamToPDF(ms, fileName);
                }
            }

        }
        /// <summary>
        /// Each lookup returns early if the DatePicker's inner text box or its PART_Watermark part
        /// is not found, and then the culture and the end-date default are not set either. These
        /// template parts exist only after the control has loaded.
        /// </summary>
        private void DatePickerStartDate_Loaded(object sender, RoutedEventArgs e)
        {
            //Find the DatePickerTextBox control.
            DatePicker datePicker = sender as DatePicker;
            if (datePicker == null) return;
            DatePickerTextBox datepickertextbox = GetChildOfType<DatePickerTextBox>(datePicker);

            if (datepickertextbox == null) return;
            ContentControl watermarkContentControl = datepickertextbox.Template.FindName("PART_Watermark", datepickertextbox) as ContentControl;
            if (watermarkContentControl == null) return;

            //Continue to set the DateTimeFormat for the next steps.
            CultureInfo Ci = new CultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            // A copy of the current culture gets dot-separated, 24-hour date and time patterns. It
            // replaces the UI thread's culture, so the date pickers and any other formatting on
            // this thread use these patterns from now on.
            Ci.DateTimeFormat.LongDatePattern = @"yyyy.MM.dd HH:mm";
            Ci.DateTimeFormat.ShortDatePattern = @"yyyy.MM.dd";
            Ci.DateTimeFormat.ShortTimePattern = @"HH:mm";
            Ci.DateTimeFormat.DateSeparator = ".";
            Ci.DateTimeFormat.TimeSeparator = ":";
            System.Threading.Thread.CurrentThread.CurrentCulture = Ci;
            // Number formatting on this thread becomes invariant, with "." as the decimal
            // separator whatever the system culture is.
            System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat = NumberFormatInfo.InvariantInfo;
            // The end defaults to the last second of today. Setting it raises the end picker's
            // change handler, which also updates the Search button state.
            DatePickerEndDate.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59);
            //Note you must use HH rather than hh.
            watermarkContentControl.Content = @"Select a date";
        }

        //Find the target control and prepare for the following actions.
        private static T GetChildOfType<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Walks the visual tree depth first: each child is checked itself and then its
            // descendants before its next sibling, so the first T found in that order is returned.
            // It returns null when nothing matches or when it gets null.
            if (depObj == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                var result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// 结束时间的日默认为23:59:59。
        /// </summary>
        private void DatePickerEndDate_CalendarClosed(object sender, RoutedEventArgs e)
        {
            // Picking a day in the calendar gives midnight, and this moves it to 23:59:59 so the
            // search includes the whole chosen day. Assigning the date raises the end picker's
            // change handler again.
            if (DatePickerEndDate.SelectedDate != null)
            {
                DateTime theDate = DatePickerEndDate.SelectedDate.Value;
                DatePickerEndDate.SelectedDate=new DateTime(theDate.Year,theDate.Month, theDate.Day,23,59,59);
            }
        }
        /// <summary>
        /// Reads only pageControl and localDataSource, so callers may pass null for both arguments.
        /// </summary>
        private void pageControl_PageChanged(object sender, PageChangedEventArgs e)
        {
            // Take then Skip picks one page. Example: 45 records, PageSize 20, Page 3: Take(60)
            // returns all 45 and Skip(40) leaves the last 5. A new collection is built each time,
            // so btnPrint_Click's IndexOf sees only the rows of the current page.
            ObservableCollection<myDataRow> dataSource = new
              ObservableCollection<myDataRow>(localDataSource.Take(pageControl.Page * pageControl.PageSize)
              .Skip(pageControl.PageSize * (pageControl.Page - 1)));

            this.DataGridView.ItemsSource = dataSource;
        }
        private void btnGrant_Click(object sender, RoutedEventArgs e)
        {
            // The role is identified by the text in the second column of the selected row, and
            // PermissionManager is opened as a modal dialog for it.
            int rowindex = DataGridRole.Items.IndexOf(DataGridRole.SelectedItem);
            if (rowindex >= 0)
            {
                PermissionManager rm = new PermissionManager((DataGridRole.Columns[1].GetCellContent(DataGridRole.Items[rowindex]) as TextBlock).Text);
                rm.ShowDialog();
            }

        }
        private void btnNewAccount_Click(object sender, RoutedEventArgs e)
        {
            // A dialog with empty fields creates the account. When it closes with OK, the account
            // tab handler is called to reload the grid, and it accepts null arguments.
            UserManagers um = new UserManagers("New Account", "", "");
            um.ShowDialog();
            if (um.DialogResult == true) lblAccountMange_MouseDown(null, null);
        }
        private void btnAccountEdit_Click(object sender, RoutedEventArgs e)
        {
            int rowindex = DataGridAccount.Items.IndexOf(DataGridAccount.SelectedItem);
            if (rowindex >= 0)
            {
                // The dialog is filled from the text in the second and third columns of the
                // selected row, and the grid is reloaded only if the dialog returns OK.
                UserManagers um = new UserManagers("Edit User", (DataGridAccount.Columns[1].GetCellContent(DataGridAccount.Items[rowindex]) as TextBlock).Text, (DataGridAccount.Columns[2].GetCellContent(DataGridAccount.Items[rowindex]) as TextBlock).Text);
                um.ShowDialog();
                if (um.DialogResult == true) lblAccountMange_MouseDown(null, null);
            }

        }
        private void btnAccountDelete_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation comes before the selection check, so with no row selected the user
            // is asked and then nothing is deleted.
            MessageBoxResult result = MessageBox.Show("Are you sure to delete the Account?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);//调用MessageBox
            if (result != MessageBoxResult.Yes) return;
            int rowindex = DataGridAccount.Items.IndexOf(DataGridAccount.SelectedItem);
            if (rowindex >= 0)
            {
                string strMsg = string.Empty;
                // UserManager.DeleteUser gets the text in the second column, and strMsg carries
                // the reason shown if it returns false. After a successful delete the account grid
                // is reloaded.
                if (UserManager.DeleteUser((DataGridAccount.Columns[1].GetCellContent(DataGridAccount.Items[rowindex]) as TextBlock).Text, out strMsg))
                {
                    MessageBox.Show("Deleted!");
                    lblAccountMange_MouseDown(null, null);
                }
                else
                {
                    MessageBox.Show(string.Format("Could not delete account: {0}", strMsg), "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        }
        private void btnNewRole_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same RoleManagers dialog that is used for permissions, here with a role
            // caption and empty fields, and reloads the role grid after OK.
            RoleManagers rm = new RoleManagers("New Role", "", "");
            rm.ShowDialog();
            if (rm.DialogResult == true) lblRoleMange_MouseDown(null, null);
        }
        private void btnRoleEdit_Click(object sender, RoutedEventArgs e)
        {
            int rowindex = DataGridRole.Items.IndexOf(DataGridRole.SelectedItem);
            if (rowindex >= 0)
            {
                // The text in the second and third columns of the selected role row becomes the
                // dialog's starting values.
                RoleManagers rm = new RoleManagers("Edit Role", (DataGridRole.Columns[1].GetCellContent(DataGridRole.Items[rowindex]) as TextBlock).Text, (DataGridRole.Columns[2].GetCellContent(DataGridRole.Items[rowindex]) as TextBlock).Text);
                rm.ShowDialog();
                if (rm.DialogResult == true) lblRoleMange_MouseDown(null, null);
            }

        }
        private void btnRoleDelete_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you sure to delete the Role?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);//调用MessageBox
            if (result != MessageBoxResult.Yes) return;

            int rowindex = DataGridRole.Items.IndexOf(DataGridRole.SelectedItem);
            if (rowindex >= 0)
            {
                string strMsg = string.Empty;
                // A role is deleted by the text in its second column, the same column used by
                // btnGrant_Click and btnRoleEdit_Click.
                if (UserManager.DeleteRole((DataGridRole.Columns[1].GetCellContent(DataGridRole.Items[rowindex]) as TextBlock).Text, out strMsg))
                {
                    MessageBox.Show("Deleted!");
                    lblRoleMange_MouseDown(null, null);
                }
                else
                {
                    MessageBox.Show(string.Format("Could not delete role: {0}", strMsg), "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        }
        private void btnNewPermission_Click(object sender, RoutedEventArgs e)
        {
            // Permissions are created through the RoleManagers dialog; only the caption differs
            // from the role case, and on OK the permission grid is reloaded.
            RoleManagers rm = new RoleManagers("New Permission", "", "");
            rm.ShowDialog();
            if (rm.DialogResult == true) lblPermissionMange_MouseDown(null, null);
        }
        private void btnPermissionEdit_Click(object sender, RoutedEventArgs e)
        {
            int rowindex = DataGridPermission.Items.IndexOf(DataGridPermission.SelectedItem);
            if (rowindex >= 0)
            {
                RoleManagers rm = new RoleManagers("Edit Permission", (DataGridPermission.Columns[1].GetCellContent(DataGridPermission.Items[rowindex]) as TextBlock).Text, (DataGridPermission.Columns[2].GetCellContent(DataGridPermission.Items[rowindex]) as TextBlock).Text);
                rm.ShowDialog();
                if (rm.DialogResult == true) lblPermissionMange_MouseDown(null, null);
            }

        }
        private void btnPermissionDelete_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you sure to delete the Permission?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);//调用MessageBox
            if (result != MessageBoxResult.Yes) return;

            int rowindex = DataGridPermission.Items.IndexOf(DataGridPermission.SelectedItem);
            if (rowindex >= 0)
            {
                string strMsg = string.Empty;
                // The permission is identified by the text in the third column, while account and
                // role deletes use the second column.
                if (UserManager.DeletePermission((DataGridPermission.Columns[2].GetCellContent(DataGridPermission.Items[rowindex]) as TextBlock).Text, out strMsg))
                {
                    MessageBox.Show("Deleted!");
                    lblPermissionMange_MouseDown(null, null);
                }
                else
                {
                    MessageBox.Show(string.Format("Could not delete permission: {0}", strMsg), "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        /// <summary>
        /// Each tab handler makes its own label white and the other three usercolor, and shows only
        /// its own panel. The account, role and permission handlers then reload their grid, and the
        /// dialogs call them with null arguments after a change.
        /// </summary>
        private void lblAccountMange_MouseDown(object sender, MouseButtonEventArgs e)
        {
            lblAccountMange.Foreground = Brushes.White;
            lblRoleMange.Foreground = usercolor;
            lblPermissionMange.Foreground = usercolor;
            lblTranslationMange.Foreground = usercolor;
            stkAccountMange.Visibility = Visibility.Visible;
            stkRoleMange.Visibility = Visibility.Hidden;
            stkPermissionMange.Visibility = Visibility.Hidden;
            stkTranslationMange.Visibility = Visibility.Hidden;

            string strMsg = string.Empty;
            // The grid is cleared first and gets a new source only when UserManager returns an
            // empty message, so after a failed load the grid stays empty.
            DataGridAccount.ItemsSource = null;
            ObservableCollection<myDataRow> myOBsCollection = new ObservableCollection<myDataRow>();
            DataTable dt = UserManager.GetUsers(out strMsg);

            if (strMsg == "")
            {
                int i = 0;
                foreach (DataRow row in dt.Rows)
                {
                    i++;
                    // The running number i, starting at 1, fills the numbering field; the account
                    // and role name fill their fields, and DateTime.Now and the empty strings fill
                    // the fields this grid does not use.
                    myDataRow myrow = new myDataRow("", "", DateTime.Now, 0, i,
                                                      row["ACCOUNT"].ToString(), row["ROLE_NAME"].ToString(), "",
                                                      "", "", false);
                    myOBsCollection.Add(myrow);
                }
                DataGridAccount.ItemsSource = myOBsCollection;
            }
        }

        private void lblRoleMange_MouseDown(object sender, MouseButtonEventArgs e)
        {
            lblAccountMange.Foreground = usercolor;
            lblRoleMange.Foreground = Brushes.White;
            lblPermissionMange.Foreground = usercolor;
            lblTranslationMange.Foreground = usercolor;
            stkAccountMange.Visibility = Visibility.Hidden;
            stkRoleMange.Visibility = Visibility.Visible;
            stkPermissionMange.Visibility = Visibility.Hidden;
            stkTranslationMange.Visibility = Visibility.Hidden;

            string strMsg = string.Empty;
            DataGridRole.ItemsSource = null;
            ObservableCollection<myDataRow> myOBsCollection = new ObservableCollection<myDataRow>();
            // Same pattern as the account tab: an empty strMsg means success, and each row carries
            // a running number, the role name and its remark.
            DataTable dt = UserManager.GetRoles(out strMsg);

            if (strMsg == "")
            {
                int i = 0;
                foreach (DataRow row in dt.Rows)
                {
                    i++;
                    myDataRow myrow = new myDataRow("", "", DateTime.Now, 0, i,
                                                      "", row["ROLE_NAME"].ToString(), row["REMARK"].ToString(),
                                                      "", "", false);
                    myOBsCollection.Add(myrow);
                }
                DataGridRole.ItemsSource = myOBsCollection;
            }
        }
        private void lblPermissionMange_MouseDown(object sender, MouseButtonEventArgs e)
        {
            lblAccountMange.Foreground = usercolor;
            lblRoleMange.Foreground = usercolor;
            lblPermissionMange.Foreground = Brushes.White;
            lblTranslationMange.Foreground = usercolor;
            stkAccountMange.Visibility = Visibility.Hidden;
            stkRoleMange.Visibility = Visibility.Hidden;
            stkPermissionMange.Visibility = Visibility.Visible;
            stkTranslationMange.Visibility = Visibility.Hidden;

            string strMsg = string.Empty;
            DataGridPermission.ItemsSource = null;
            ObservableCollection<myDataRow> myOBsCollection = new ObservableCollection<myDataRow>();
            // Permission rows carry only the running number, the permission name and its
            // identifier.
            DataTable dt = UserManager.GetPermissions(out strMsg);

            if (strMsg == "")
            {
                int i = 0;
                foreach (DataRow row in dt.Rows)
                {
                    i++;
                    myDataRow myrow = new myDataRow("", "", DateTime.Now, 0, i,
                                                      "", "", "",
                                                      row["PERMISSION_NAME"].ToString(), row["PERMISSION_IDENTIFY"].ToString(), false);
                    myOBsCollection.Add(myrow);
                }
                DataGridPermission.ItemsSource = myOBsCollection;
            }
        }

        private void lblTranslationMange_MouseDown(object sender, MouseButtonEventArgs e)
        {
            lblAccountMange.Foreground = usercolor;
            lblRoleMange.Foreground = usercolor;
            lblPermissionMange.Foreground = usercolor;
            lblTranslationMange.Foreground = Brushes.White;
            stkAccountMange.Visibility = Visibility.Hidden;
            stkRoleMange.Visibility = Visibility.Hidden;
            stkPermissionMange.Visibility = Visibility.Hidden;
            stkTranslationMange.Visibility = Visibility.Visible;

            txtLanguageText.Text = "";
            //取出所有的语言
            string[] langList = DBLib.DbBasis.PrimaryDB.BaseDbConnection.GetAvailableLanguages();


            cmbLanguage.ItemsSource = langList;
            cmbLanguage.SelectedIndex = 0;

            // The group list is the names of the Tg enum, so the handlers can turn a selected name
            // back into a Tg value with Enum.Parse.
            cmbTranslationGroup.ItemsSource = Enum.GetNames(typeof(Tg));
            cmbTranslationGroup.SelectedIndex = 0;
        }

        private void cmbTranslationGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting to the first language can raise cmbLanguage_SelectionChanged before the
            // key list below is rebuilt.
            cmbLanguage.SelectedIndex = 0;
            if (cmbTranslationGroup.SelectedIndex >= 0)
            {
                cmbTextKey.Items.Clear();
                // ListTextkey is reloaded from the data source for the current language and group,
                // and the two other translation handlers read it.
                ListTextkey = Ot.LoadTextKeyOnlineTranslation(cmbLanguage.SelectedValue.ToString(), (Tg)Enum.Parse(typeof(Tg), cmbTranslationGroup.SelectedValue.ToString()));//重新查数据库!
                if (ListTextkey.Count > 0)
                {
                    // An empty first entry stands for "no listed key": when it is selected,
                    // cmbTextKey_SelectionChanged shows the panel for typing a new key, and
                    // btnWriteDB_Click uses txtTextKey.
                    cmbTextKey.Items.Add("");
                    foreach (string key in ListTextkey.Keys) cmbTextKey.Items.Add(key);
                    cmbTextKey.SelectedIndex = 0;
                }
                else
                {
                    cmbTextKey.SelectedIndex = -1;
                }
                txtLanguageText.Text = "";
            }
        }

        private void cmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbTranslationGroup.SelectedIndex >= 0 && cmbLanguage.SelectedIndex >= 0)
            {
                txtLanguageText.Text = "";
                // The key list is not rebuilt here. The map for the new language and the current
                // group is loaded, and the text of the selected key is shown if that key is in the
                // map.
                ListTextkey = Ot.LoadTextKeyOnlineTranslation(cmbLanguage.SelectedValue.ToString(), (Tg)Enum.Parse(typeof(Tg), cmbTranslationGroup.SelectedValue.ToString()));//重新查数据库!
                if (ListTextkey != null)
                {
                    foreach (KeyValuePair<string, string> kv in ListTextkey)
                    {
                        // The key in the map is compared with the selected combo item. The empty
                        // first entry matches only a key that is itself empty, so normally the
                        // text box stays blank.
                        if (kv.Key.Equals(cmbTextKey.SelectedValue))
                        {
                            txtLanguageText.Text = kv.Value;
                        }
                    }
                }
            }
        }

        private void cmbTextKey_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index above 0 is a listed key: the panel for a new key is hidden and the key's
            // stored text for the current language is shown. Index 0 (the empty entry) or -1 shows
            // the panel instead.
            if (cmbTextKey.SelectedIndex > 0)
            {
                dckTextKey.Visibility = Visibility.Hidden;
                txtLanguageText.Text = "";
                if (ListTextkey != null && cmbTranslationGroup.SelectedIndex >= 0)
                {
                    foreach (KeyValuePair<string, string> kv in ListTextkey)
                    {
                        if (kv.Key.Equals(cmbTextKey.SelectedValue))
                        {
                            txtLanguageText.Text = kv.Value;
                        }
                    }
                }
            }
            else
            {
                dckTextKey.Visibility = Visibility.Visible;
                txtLanguageText.Text = "";
            }
        }

        private void btnWriteDB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The first branch writes the text for a listed key. Otherwise the second branch
                // writes it under the key typed in txtTextKey. If neither set of inputs is
                // complete, nothing is written and no message appears.
                if (cmbLanguage.SelectedIndex >= 0 && cmbTranslationGroup.SelectedIndex >= 0 && cmbTextKey.SelectedIndex > 0 && txtLanguageText.Text.Trim() != "")
                {
                    // "Write OK!" is shown only when Ot.AddOrChangeOnlineTranslation returns true;
                    // a false result shows nothing.
                    if (Ot.AddOrChangeOnlineTranslation(cmbLanguage.SelectedValue.ToString(), (Tg)Enum.Parse(typeof(Tg), cmbTranslationGroup.SelectedValue.ToString()), cmbTextKey.SelectedValue.ToString(), txtLanguageText.Text, false))
                    {
                        MessageBox.Show("Write OK!");
                    }
                }
                else if (cmbLanguage.SelectedIndex >= 0 && cmbTranslationGroup.SelectedIndex >= 0 && txtTextKey.Text.Trim() != "" && txtLanguageText.Text.Trim() != "")
                {
                    if (Ot.AddOrChangeOnlineTranslation(cmbLanguage.SelectedValue.ToString(), (Tg)Enum.Parse(typeof(Tg), cmbTranslationGroup.SelectedValue.ToString()), txtTextKey.Text, txtLanguageText.Text, false))
                    {
                        MessageBox.Show("Write OK!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from Enum.Parse or from the write call, is logged
                // through Util.ErrorLogTxt and its message is shown.
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message);
            }
        }

        private void OnProgress5(ProgressArg obj)
        {

            // A call from another thread runs itself again on the UI thread through
            // Dispatcher.Invoke, which blocks the caller until it finishes. A call on the UI
            // thread does nothing more.
            if (!CheckAccess())
            {
                Dispatcher.Invoke(() => { this.OnProgress5(obj); });
                return;
            }
        }

        private void tabBatteryInfos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the event handled stops this tab control's SelectionChanged from bubbling to
            // handlers on enclosing elements.
            e.Handled = true;
        }
        private void DisplayImages(StackPanel panel, int thick)
        {
            panel.Children.Clear();
            // One tile is built per cell, as many as thePortFunction.CellNr. Read_All_CellV must
            // hold at least that many values, indexed from 0, with each value shown in mV.
            Image[] images = new Image[thePortFunction.CellNr];
            for (int i = 0; i < images.Length; i++)
            {
                Image img = new Image();
                Border imgBorder = new Border();
                ScaleTransform scaletrans = new ScaleTransform();
                scaletrans.ScaleX = 1;
                scaletrans.ScaleY = 1;
                imgBorder.RenderTransform = scaletrans;
                imgBorder.Margin = new Thickness(thick);
                StackPanel sta = new StackPanel();
                sta.Orientation = Orientation.Vertical;
                Label lbl_ID = new Label();
                // The label numbers the cells from 1 while the voltage array is indexed from 0.
                lbl_ID.Content = (i + 1).ToString();
                lbl_ID.Margin = new Thickness(0, -8, 0, 0);
                lbl_ID.HorizontalContentAlignment = HorizontalAlignment.Center;
                lbl_ID.Foreground = Brushes.White;
                Label lbl_V = new Label();
                lbl_V.Content = Convert.ToString(Read_All_CellV[i]) + "mV";
                lbl_V.HorizontalContentAlignment = HorizontalAlignment.Center;
                lbl_V.Foreground = Brushes.White;

                // Image choice by millivolts: 4100 or more gives 100.PNG, 1 to 2799 gives yellow,
                // exactly 0 gives red, and anything else, such as 2800 to 4099 or a negative
                // value, gives 80.PNG. Example: 3650 mV shows 80.PNG.
                if (Read_All_CellV[i] >= 4100)
                {
                    // The relative URIs are resolved against the application's base location, so
                    // the Images folder has to be there.
                    img.Source = new BitmapImage(new Uri("Images/100.PNG", UriKind.Relative));
                }
                else if (Read_All_CellV[i] < 2800 && Read_All_CellV[i] > 0)
                {
                    img.Source = new BitmapImage(new Uri("Images/yellow.PNG", UriKind.Relative));
                }
                else if (Read_All_CellV[i] == 0)
                {
                    img.Source = new BitmapImage(new Uri("Images/red.PNG", UriKind.Relative));
                }
                else
                {
                    img.Source = new BitmapImage(new Uri("Images/80.PNG", UriKind.Relative));
                }
                sta.Children.Add(lbl_ID);
                sta.Children.Add(img);
                sta.Children.Add(lbl_V);
                imgBorder.Child = sta;
                panel.Children.Add(imgBorder);
            }
        }
        /// <summary>
        /// startTestFunction (MainWindow.9) awaits its test steps, so only the updates it reports
        /// before its first await reach OnProgress5; the handler is detached on the next line.
        /// </summary>
        private async void btnStartConnect_Click(object sender, RoutedEventArgs e)
        {
            ProgressHandler progress = new ProgressHandler();
            progress.ProgressUpdated += OnProgress5;
            System.Threading.CancellationTokenSource cancel =
                new System.Threading.CancellationTokenSource();
            // The returned task is kept only in this local variable and is not awaited, so the
            // click handler goes on as soon as startTestFunction reaches its first await.
            var startTask = startTestFunction(progress, cancel.Token);
            progress.ProgressUpdated -= OnProgress5;
        }
    }
}
