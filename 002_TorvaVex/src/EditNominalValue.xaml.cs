/*
 * A dialog that creates or edits one nominal value entry for a test point. The first constructor
 * starts a new entry for a test point name, and the second loads an existing NominalValueStruct
 * and remembers its ID. On Accept, GetNominalValueData checks the fields and copies them into
 * NominalValueData, reformatting the number. AcceptData then asks
 * NominalValue.CheckNominalValueIDExists whether a new or changed ID is already used for the test
 * point. DataAccepted becomes true only when Accept succeeds, and it tells the caller whether
 * NominalValueData holds accepted input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;

using TorvaVex.Functions;
using static TorvaVex.Entities.FullFormates;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for EditNominalValue.xaml
    /// </summary>
    public partial class EditNominalValue : Window
    {
        /// <summary>
        /// Set true just before a successful Accept closes the window; closing any other way leaves
        /// it false.
        /// </summary>
        internal bool DataAccepted;

        NominalValue MyNominalValue;
        SuggestionValue MySuggestionValue;
        internal NominalValue.NominalValueStruct NominalValueData;

        /// <summary>
        /// True only for the edit constructor. Together with OldNominalValueID, it lets AcceptData
        /// skip the duplicate check when an edited entry keeps its ID.
        /// </summary>
        bool ChangeData;
        int OldNominalValueID;

        /// <summary>
        /// For a new entry the ID box stays empty until a value type is picked, so accepting before
        /// that makes int.Parse throw, and its text becomes the error message.
        /// </summary>
        public EditNominalValue(NominalValue TheNominalValue, string TestPointName, SuggestionValue TheSuggestionValue)
        {
            InitializeComponent();
            NominalValueData = new NominalValue.NominalValueStruct();
            NominalValueData.TestPointName = TestPointName;
            OldNominalValueID = 0;
            MyNominalValue = TheNominalValue;
            MySuggestionValue = TheSuggestionValue;

            txtTestPointName.Text = TestPointName;
            string[] TheType = Enum.GetNames(typeof(DBLib.VehiclesDBAccess.ValueTypes));
            for (int i = 0; i < TheType.Length; i++)
            {
                cbxNominalEnumValue.Items.Add(TheType[i]);
            }
            for (int i = 0; i < TheSuggestionValue.TabSuggestion.Rows.Count; i++)
            {
                // Suggestions are added in row order, so a combo box index is also a row index
                // into TabSuggestion; GetNominalValueData relies on this.
                cbxSuggestion.Items.Add(TheSuggestionValue.TabSuggestion.Rows[i]["SuggestionEnglish"]);
            }

            DataAccepted = false;
            ChangeData = false;
        }

        public EditNominalValue(NominalValue TheNominalValue, NominalValue.NominalValueStruct TheNominalValueData, SuggestionValue TheSuggestionValue)
        {
            InitializeComponent();
            NominalValueData = TheNominalValueData;
            txtTestPointName.Text = NominalValueData.TestPointName;
            OldNominalValueID = NominalValueData.NominalValueID;
            MyNominalValue = TheNominalValue;
            MySuggestionValue = TheSuggestionValue;

            string[] TheType = Enum.GetNames(typeof(DBLib.VehiclesDBAccess.ValueTypes));
            for (int i = 0; i < TheType.Length; i++)
            {
                cbxNominalEnumValue.Items.Add(TheType[i]);
            }
            for (int i = 0; i < TheSuggestionValue.TabSuggestion.Rows.Count; i++)
            {
                cbxSuggestion.Items.Add(TheSuggestionValue.TabSuggestion.Rows[i]["SuggestionEnglish"]);
            }

            txtNominalValueID.Text = NominalValueData.NominalValueID.ToString();
            // Enum.ToString gives the member name, or the number itself when the ID is not a
            // defined member.
            DBLib.VehiclesDBAccess.ValueTypes ThisValueType = (DBLib.VehiclesDBAccess.ValueTypes)NominalValueData.NominalValueID;
            txtNominalEnumName.Text = ThisValueType.ToString();

            txtNominalValue.Text = NominalValueData.NominalValue;
            txtNominalEnumName.Text = NominalValueData.NominalValueName;

            txtValueDescription.Text = NominalValueData.ValueDescription;
            txtValueResult.Text = NominalValueData.Result;
            // cbxSuggestion lists the TabSuggestion rows in row order, so the row holding the
            // suggestion ID gives the position; an ID not in the table selects nothing.
            cbxSuggestion.SelectedIndex = TheSuggestionValue.TabSuggestion.Rows.IndexOf(Array.Find(TheSuggestionValue.TabSuggestion.Select(), r => (int)r["SuggestionID"] == NominalValueData.SuggestionID));

            DataAccepted = false;
            ChangeData = true;
        }

        /// <summary>
        /// Disables the data group and the Accept button while btnAccept_Click runs;
        /// GebeAlleControlsFrei turns them back on.
        /// </summary>
        private void SperreAlleControls()
        {
            grBData.IsEnabled = false;
            btnAccept.IsEnabled = false;
        }
        private void GebeAlleControlsFrei()
        {
            grBData.IsEnabled = true;
            btnAccept.IsEnabled = true;
        }

        /// <summary>
        /// On failure the error text is shown and the dialog stays open with its controls enabled
        /// again for correction.
        /// </summary>
        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            string ErrorMess;
            SperreAlleControls();

            if (AcceptData(out ErrorMess))
            {
                DataAccepted = true;
                this.Close();
            }
            else
            {
                MessageBox.Show(ErrorMess, "Vehicles factory", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            GebeAlleControlsFrei();
        }

        /// <summary>
        /// Checks run in a fixed order: ID parse, nominal value, description, result. The first
        /// failure returns false with its message, and NominalValueData changes only after every
        /// check has passed. Any exception, such as a non-numeric ID, returns its full text as the
        /// message.
        /// </summary>
        public bool GetNominalValueData(out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                int NominalValueID = int.Parse(txtNominalValueID.Text.Trim());
                string NominalValue = txtNominalValue.Text.Trim();
                if (NominalValue == string.Empty)
                {
                    Fehlerstring = "Wrong input for NominalValue!";
                    return false;
                }
                if (!GetCorrectedNominalValue(txtNominalValue.Text.Trim(), out NominalValue))
                {
                    Fehlerstring = "Wrong input for NominalValue!";
                    return false;
                }

                string ValueDescription = txtValueDescription.Text.Trim();
                if (ValueDescription == string.Empty)
                {
                    Fehlerstring = "Wrong input for Description!";
                    return false;
                }
                string Result = txtValueResult.Text.Trim();
                if (Result == string.Empty)
                {
                    Fehlerstring = string.Format("Wrong input for Result!");
                    return false;
                }

                NominalValueData.NominalValueName = txtNominalEnumName.Text.Trim();
                NominalValueData.NominalValueID = NominalValueID;
                NominalValueData.NominalValue = NominalValue;
                NominalValueData.ValueDescription = ValueDescription;
                NominalValueData.Result = Result;
                // The ID of the selected suggestion row; -1 when none is selected.
                NominalValueData.SuggestionID = cbxSuggestion.SelectedIndex < 0 ? -1 : (int)MySuggestionValue.TabSuggestion.Rows[cbxSuggestion.SelectedIndex]["SuggestionID"];
            }
            catch (Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
           
            return true;
        }

        /// <summary>
        /// Counts commas and points. Exactly one comma is replaced by a point; otherwise exactly
        /// one point is kept. The text is then parsed with en-US rules and formatted with
        /// TheFormates.NumberFormat, so "3,5" is parsed as 3.5. With any other counts, or when
        /// parsing fails, the input is returned unchanged. The method returns true in every case.
        /// </summary>
        private bool GetCorrectedNominalValue(string TheValue, out string TheCorrectedValue)
        {
            CultureInfo MyCulture = new CultureInfo("en-US");
            int PointCount = 0;
            int CommaCount = 0;

            TheCorrectedValue = TheValue;
            for (int i = 0; i < TheValue.Length; i++)
            {
                if (TheValue.Substring(i, 1) == ",")
                {
                    CommaCount++;
                }
                else if (TheValue.Substring(i, 1) == ".")
                {
                    PointCount++;
                }
            }

            if (CommaCount == 1)
            {
                try
                {
                    // A single comma is handled before a single point, so "1.234,5" becomes
                    // "1.234.5".
                    TheCorrectedValue = double.Parse(TheValue.Replace(",", MyCulture.NumberFormat.NumberDecimalSeparator), MyCulture).ToString(TheFormates.NumberFormat);
                }
                catch { }
            }
            else if (PointCount == 1)
            {
                try
                {
                    TheCorrectedValue = double.Parse(TheValue.Replace(".", MyCulture.NumberFormat.NumberDecimalSeparator), MyCulture).ToString(TheFormates.NumberFormat);
                }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// The duplicate check runs for every new entry and for edits whose ID changed. A failed
        /// lookup returns the error text from CheckNominalValueIDExists.
        /// </summary>
        private bool AcceptData(out string Fehlerstring)
        {
            if (!GetNominalValueData(out Fehlerstring))
            {
                return false;
            }
            if ((ChangeData && (NominalValueData.NominalValueID != OldNominalValueID)) || (!ChangeData))
            {
                bool IDExists;
                if (!MyNominalValue.CheckNominalValueIDExists(NominalValueData.TestPointName, NominalValueData.NominalValueID, out IDExists, out Fehlerstring))
                {
                    return false;
                }
                if (IDExists)
                {
                    Fehlerstring = "NominalValueID: " + NominalValueData.NominalValueID.ToString() + " already exists for testpoint " + NominalValueData.TestPointName + "!";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shows the numeric value of the chosen value type as the ID and its name as the enum
        /// name, so a member whose value is 3 writes "3" into the ID box.
        /// </summary>
        private void cbxNominalEnumValue_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DBLib.VehiclesDBAccess.ValueTypes SelectedType = (DBLib.VehiclesDBAccess.ValueTypes)Enum.Parse(typeof(DBLib.VehiclesDBAccess.ValueTypes), cbxNominalEnumValue.SelectedItem.ToString().Trim());
            int SelectedID = (int)SelectedType;
            txtNominalValueID.Text = SelectedID.ToString();
            txtNominalEnumName.Text = cbxNominalEnumValue.SelectedItem.ToString().Trim();
        }

        /// <summary>
        /// A left-button press anywhere on the window lets it be dragged.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Closes without checking the input, so DataAccepted stays false.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
    }
}
