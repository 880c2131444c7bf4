/*
 * Dialog that collects a test point's name, run order number and description, either empty for a
 * new point or filled in from an existing one. Accepting runs GetTestPointData, which reads and
 * checks the text boxes into TestPointData. For a new point only, it then asks the NominalValue
 * object whether the name is already taken. On success DataAccepted is set and the window closes;
 * otherwise the error text is shown in a message box and the form stays open. TestPointData and
 * DataAccepted are internal so that code outside the window can read them after it closes.
 */
using TorvaVex.Functions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static TorvaVex.Functions.NominalValue;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for EditTestPoint.xaml
    /// </summary>
    public partial class EditTestPoint : Window
    {
        /// <summary>
        /// Stays false unless the accept path succeeds, so closing through the close button leaves
        /// it false.
        /// </summary>
        internal bool DataAccepted;
        internal TestPointStruct TestPointData;

        //the parameter object with the nominal value and suggestion lists
        private NominalValue MyNominalValue;

        //flag whether an existing test point is edited
        private bool ChangeData;

        /// <summary>
        /// New test point: TestPointData starts as a fresh TestPointStruct and the name box stays
        /// editable, so AcceptData will check the name for duplicates.
        /// </summary>
        public EditTestPoint(NominalValue TheNominalValue)
        {
            this.InitializeComponent();
            DataAccepted = false;
            TestPointData = new TestPointStruct();
            MyNominalValue = TheNominalValue;
            ChangeData = false;
        }

        /// <summary>
        /// Existing test point: the name box is disabled, so the name cannot change and AcceptData
        /// skips the duplicate check; the other boxes are filled from the passed data.
        /// </summary>
        public EditTestPoint(NominalValue TheNominalValue,TestPointStruct TheTestPointData)
        {
            this.InitializeComponent();
            DataAccepted = false;
            TestPointData = TheTestPointData;
            MyNominalValue = TheNominalValue;
            txtTestPointName.IsEnabled = false;

            txtTestPointName.Text = TestPointData.TestPointName;
            txtRunOrderNumber.Text = TestPointData.TestRunOrderNr.ToString();
            txtDescription.Text = TestPointData.Description;
            ChangeData = true;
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

        /// <summary>
        /// Inputs are locked while validating; after a failure the message box is shown and the
        /// inputs are unlocked again so the user can correct them.
        /// </summary>
        private void btnAccept_Click(object sender, EventArgs e)
        {
            //sperre alle Controlls
            SperreAlleControls();
            string Fehlerstring;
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

        //Test point table must not contain a test point with the same name
        private bool AcceptData(out string Fehlerstring)
        {
            

            if (!GetTestPointData(out Fehlerstring))
            {
                return false;
            }
            else
            {
                // Only a new test point is checked against existing names; when editing, the
                // disabled name box keeps the stored name.
                if(!ChangeData)
                { 
                    bool SensorNameExists;
                    // The lookup can itself fail; then its own Fehlerstring is passed up and the
                    // data are not accepted.
                    if (!MyNominalValue.CheckTestPointNameExists(TestPointData.TestPointName, out SensorNameExists, out Fehlerstring))
                    {
                        // The caller shows Fehlerstring.
                        return false;
                    }

                    if (SensorNameExists)
                    {
                        Fehlerstring = "Test point name already exists!";
                        return false;
                    }
                }

                //data were accepted
                
                return true;
            }
        }


        /// <summary>
        /// Reads the boxes in the order name, run order number, description and stops at the first
        /// bad one; TestPointData is only written after all three pass, so a rejected input leaves
        /// its earlier values in place.
        /// </summary>
        public bool GetTestPointData(out string Fehlerstring)
        {
            Fehlerstring = string.Empty;

            try
            { 
                string TestPointName = txtTestPointName.Text.Trim();
                if (TestPointName == string.Empty)
                {
                    //no name entered if length is 0
                    Fehlerstring = "Wrong input for Name!";
                    return false;
                }

                // int.Parse throws on empty, non-numeric or out-of-range text such as 99999999999,
                // and the catch below turns that into the error message.
                int TestRunOrderNr = int.Parse(txtRunOrderNumber.Text.Trim());
                string Description = txtDescription.Text.Trim();
                if (Description == string.Empty)
                {
                    //no description entered if length is 0
                    Fehlerstring = "Wrong input for Description!";
                    return false;
                }

                TestPointData.TestPointName = TestPointName;
                TestPointData.TestRunOrderNr = TestRunOrderNr;
                TestPointData.Description = Description;

                return true;
            }
            catch(Exception ex)
            {
                // The full exception text, stack trace included, becomes the message shown to the
                // user.
                Fehlerstring = ex.ToString();
                return false;
            }
        }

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
    }
}
