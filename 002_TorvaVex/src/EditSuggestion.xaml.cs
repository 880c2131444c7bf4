using TorvaVex.Functions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static TorvaVex.Functions.SuggestionValue;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for EditSuggestion.xaml
    /// </summary>
    public partial class EditSuggestion : Window
    {
        /// <summary>
        /// Set to true only after Accept passes validation; the caller reads it once the window has
        /// closed.
        /// </summary>
        internal bool DataAccepted;

        //bool that indicates whether the data to edit
        private bool ChangeData;

        //A suggestion value object with the suggestion
        //table have too be parsed in
        private SuggestionValue MySuggestionValue;

        //Object to parse in the suggestion id and the suggestion text
        //parsed back if window closes
        internal NominalValueStruct NominalValueData;

        //Parameter to see if it is the same command value if changed
        private int OldValueID;

        //initialize the edit suggestion for a new value
        public EditSuggestion(SuggestionValue TheSuggestionValue)
        {
            this.InitializeComponent();

            OldValueID = 0;
            // A new suggestion is offered the current row count as its ID, so a table with 5 rows
            // proposes ID 5. The box is read-only, so if that ID is taken, Accept reports a
            // duplicate.
            txtSuggestionID.Text = TheSuggestionValue.TabSuggestion.Rows.Count.ToString();
            MySuggestionValue = TheSuggestionValue;
            NominalValueData = new NominalValueStruct();
            DataAccepted = false;
            ChangeData = false;
        }

        //initialize the edit nominal value for a existing value
        public EditSuggestion(SuggestionValue TheSuggestionValue, NominalValueStruct Data)
        {
            this.InitializeComponent();

            NominalValueData = Data;
            // Keeps the ID being edited so the uniqueness check can skip an ID that has not
            // changed.
            OldValueID = NominalValueData.SuggestionID;
            MySuggestionValue = TheSuggestionValue;
            txtSuggestionEnglish.Text = NominalValueData.SuggestionEnglish;
            txtSuggestionID.Text = NominalValueData.SuggestionID.ToString();
            DataAccepted = false;
            ChangeData = true;

        }


        //-----------------------------------------------------//
        //methods
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        //sperre alle Buttons und Datagrid für Eingaben
        private void SperreAlleControls()
        {
            grBData.IsEnabled = false;

            btnAccept.IsEnabled = false;
        }

        //gebe alle Buttons und Datagrid wieder frei
        private void GebeAlleControlsFrei()
        {
            grBData.IsEnabled = true;

            btnAccept.IsEnabled = true;
        }

        //user accepts the commands value data
        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            //sperre alle Controlls
            SperreAlleControls();
            string Fehlerstring;
            // Controls stay disabled while validating and are enabled again afterwards, whether or
            // not the window closed.
            if (AcceptData(out Fehlerstring))
            {
                DataAccepted = true;
                Close();
            }
            else
            {
                MessageBox.Show(Fehlerstring, "Vehicles factory", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            //gebe alle Controlls wieder frei
            GebeAlleControlsFrei();
        }


        //Get the nominal value string and put all strings into the nominal value struct
        public bool GetValueData(out string Fehlerstring)
        {
            Fehlerstring = string.Empty;

            // int.Parse throws on an empty, non-numeric or out-of-range ID; the catch returns the
            // full exception text as the error.
            try
            {
                //Read in suggestion data
                int SuggestionID = int.Parse(txtSuggestionID.Text.Trim());
                string SuggestionEnglish = txtSuggestionEnglish.Text.Trim();
                if (SuggestionEnglish == string.Empty)
                {
                    //no suggestion entered if length is 0
                    Fehlerstring = "Wrong input for Suggestion!";
                    return false;
                }

                // The struct is written only after every check passes, so a failed attempt leaves
                // the previous values in place.
                NominalValueData.SuggestionID = SuggestionID;
                NominalValueData.SuggestionEnglish = SuggestionEnglish;

                return true;
            }
            catch(Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }          
        }

        private bool AcceptData(out string Fehlerstring)
        {
            Fehlerstring = string.Empty;

            if (!GetValueData(out Fehlerstring))
            {
                return false;
            }
            else
            {
                // && binds tighter than ||, so the check runs for every new suggestion and, when
                // editing, only if the ID differs from the loaded one.
                if ((ChangeData)&&(NominalValueData.SuggestionID != OldValueID)||(!(ChangeData)))
                {
                    //Suggestion id must be unique
                    bool idExists;
                    // A failed lookup returns its own error text, which is separate from the
                    // duplicate message below.
                    if (!MySuggestionValue.CheckNominalValueIDExists(NominalValueData.SuggestionID, out idExists, out Fehlerstring))
                    {
                        return false;
                    }

                    if (idExists)
                    {
                        Fehlerstring = "SuggestionID: " + NominalValueData.SuggestionID.ToString() + " already exists!";
                        return false;
                    }
                }
                

                //data were accepted
                return true;
            }
        }
    }
}
