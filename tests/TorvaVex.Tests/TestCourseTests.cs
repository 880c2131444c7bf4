/*
 * SaveCourse writes three suggestions and then the two-point course "Course A" into a fresh
 * TestDatabase, the same way the editor does. The tests then read that course back in three ways:
 * by its class through TestCourse for a run, by its name through the editor UniversalTestCourse,
 * and as a recorded run through TestResult. The last test checks NominalValue's duplicate checks
 * in memory first, then shows that a second save under an existing course name is refused. Each
 * database test opens its own TestDatabase in a using block, so the database is dropped
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DBLib;
using TorvaVex.Functions;
using Xunit;
using static DBLib.VehiclesDBAccess;

namespace TorvaVex.Tests
{
    /// <summary>
    /// Test courses as the nominal value editor saves them, loaded for a run, and a run's results.
    /// </summary>
    public class TestCourseTests
    {
        /// <summary>
        /// Two suggestions and the course "Course A" of class "Vehicles" as EditNominalValues
        /// hands them on: point "Voltage" (run order 2) and point "Version" (run order 1).
        /// </summary>
        private static void SaveCourse()
        {
            // Suggestions are written before the course because the course's nominal values refer
            // to them by SuggestionID (1, -1, 2 and 0 here).
            var suggestions = new UniversalTestCourse();
            suggestions.TheSuggestions.Add(new UniversalTestCourse.SuggestionStruct { SuggestionID = 0, SuggestionEnglish = "Charge" });
            suggestions.TheSuggestions.Add(new UniversalTestCourse.SuggestionStruct { SuggestionID = 1, SuggestionEnglish = "Replace" });
            suggestions.TheSuggestions.Add(new UniversalTestCourse.SuggestionStruct { SuggestionID = 2, SuggestionEnglish = "Service" });
            // If the call fails, the out error text becomes the assertion message; every later
            // Assert.True(..., error) works the same way.
            Assert.True(suggestions.WriteSuggestionDataIntoDatabase(out string error), error);

            var course = new UniversalTestCourse { TestName = "Course A", TestClass = "Vehicles", TestDescription = "Two points" };
            // "Voltage" is added first but has run order 2, so the loading test can show that
            // points come back in run order, not in the order they were saved.
            course.TheTestPoints.Add(Point("Voltage", 2,
                Nominal(ValueTypes.BMS_Voltage, "3.5", 1), Nominal(ValueTypes.CellNr, "13", -1), Nominal(ValueTypes.BatteryType, "Li", 2)));
            course.TheTestPoints.Add(Point("Version", 1, Nominal(ValueTypes.FirmwareVersion, "7", 0)));
            // NumberOfTestPoints is set here from the list count (2).
            course.NumberOfTestPoints = course.TheTestPoints.Count;
            Assert.True(course.WriteNominalValueDataIntoDatabase(out error), error);
        }

        private static UniversalTestCourse.TestPointsStruct Point(string name, int runOrder, params UniversalTestCourse.NominalValuesStruct[] values)
        {
            return new UniversalTestCourse.TestPointsStruct { TestPointName = name, TestRunOrderNumber = runOrder, Description = name, TheNominalValues = new List<UniversalTestCourse.NominalValuesStruct>(values) };
        }

        private static UniversalTestCourse.NominalValuesStruct Nominal(ValueTypes type, string value, int suggestionId)
        {
            return new UniversalTestCourse.NominalValuesStruct { NominalValueID = type, NominalValue = value, ValueDescription = type.ToString(), Result = type + " low", SuggestionID = suggestionId };
        }

        [Fact]
        public void SavedCourseLoadsForRun()
        {
            using (new TestDatabase())
            {
                SaveCourse();

                var course = new TestCourse();
                // The course is found by its class "Vehicles", not by its name "Course A".
                Assert.True(course.ReadTestPointValuesFromDatabase("Vehicles", out string error), error);
                // Run order 1 ("Version") comes before run order 2 ("Voltage"), although they were
                // saved the other way round.
                Assert.Equal(new[] { "Version", "Voltage" }, new List<TestCourse.TestPointClass>(course.TheTestPointList.Values).ConvertAll(p => p.TestPointName));
                // The point is fetched by its run order number, 2.
                TestCourse.TestPointClass voltage = course.TheTestPointList[2];
                // The stored texts "3.5", "13" and "Li" are converted to the type of the out
                // variable: double, int and string.
                Assert.True(voltage.GetNominalValue(out double volts, ValueTypes.BMS_Voltage, out error), error);
                Assert.Equal(3.5, volts);
                Assert.True(voltage.GetNominalValue(out int cells, ValueTypes.CellNr, out error), error);
                Assert.Equal(13, cells);
                Assert.True(voltage.GetNominalValue(out string type, ValueTypes.BatteryType, out error), error);
                Assert.Equal("Li", type);
                // Suggestions are found by their ID; a value with none (-1) still loads.
                Assert.True(voltage.GetNominalValueResult(out string result, out int id, out string suggestion, out int count, ValueTypes.BMS_Voltage, out error), error);
                // Suggestion ID 1 resolves to "Replace", and count is 3, the number of suggestions
                // saved.
                Assert.Equal(("BMS_Voltage low", 1, "Replace", 3), (result, id, suggestion, count));
                Assert.True(voltage.GetNominalValueResult(out result, out id, out suggestion, out count, ValueTypes.CellNr, out error), error);
                // CellNr was saved with suggestion -1, so its suggestion text is empty.
                Assert.Equal("", suggestion);
                // SOH was never saved on this point, so the lookup fails.
                Assert.False(voltage.GetNominalValue(out volts, ValueTypes.SOH, out error));
            }
        }

        [Fact]
        public void SuggestionsAreSavedUnderTheirIds()
        {
            using (new TestDatabase())
            {
                SaveCourse();
                var editor = new UniversalTestCourse();
                Assert.True(editor.ReadNominalValuesFromDatabase("Course A", out string error), error);
                Assert.Equal(new[] { "Charge", "Replace", "Service" }, editor.TheSuggestions.ConvertAll(s => s.SuggestionEnglish));

                // An edited suggestion moves to the end of the editor's table (ChangeSuggestionData).
                editor.TheSuggestions.RemoveAt(0);
                // The edited text keeps ID 0, even though it now sits at the end of the list.
                editor.TheSuggestions.Add(new UniversalTestCourse.SuggestionStruct { SuggestionID = 0, SuggestionEnglish = "Charge fully" });
                editor.TheSuggestions.Add(new UniversalTestCourse.SuggestionStruct { SuggestionID = 3, SuggestionEnglish = "Recycle" });
                editor.TheSuggestions.Add(new UniversalTestCourse.SuggestionStruct { SuggestionID = 4, SuggestionEnglish = "Return" });
                Assert.True(editor.WriteSuggestionDataIntoDatabase(out error), error);

                Assert.True(editor.ReadNominalValuesFromDatabase("Course A", out error), error);
                // After the write and a reload, the suggestions come back ordered by ID, not by
                // list position. ID 0 holds the edited text.
                Assert.Equal(new[] { "0 Charge fully", "1 Replace", "2 Service", "3 Recycle", "4 Return" },
                    editor.TheSuggestions.ConvertAll(s => s.SuggestionID + " " + s.SuggestionEnglish));
            }
        }

        [Fact]
        public void TestRunResultsAndVehicleAreRecorded()
        {
            using (new TestDatabase())
            {
                SaveCourse();
                var course = new TestCourse();
                Assert.True(course.ReadTestPointValuesFromDatabase("Vehicles", out string error), error);
                long vehiclesId = 0;
                // getNewID fills vehiclesId with a new VEHICLES_ID. Its result is not asserted.
                DatabaseConnection.MainDBAccess.getNewID("VEHICLES", "VEHICLES_ID", ref vehiclesId, ref error);

                var run = new TestResult(course);
                // The vehicle is added before Initialize, and per-point results come only after
                // both.
                Assert.True(run.AddVehicles(1, (int)vehiclesId, out error), error);
                Assert.True(run.Initialize(out error), error);
                run.Account = "admin";
                run.SetTestStartDate(DateTime.Now);
                TestCourse.TestPointClass voltage = course.TheTestPointList[2];
                // The point's results are reset before its extended value and state are set.
                Assert.True(run.ResetTestPointResults(voltage, out error), error);
                Assert.True(run.AddExtendedResult(voltage, 1, ValueTypes.BMS_Voltage, 3.7));
                Assert.True(run.SetTestState(voltage, 1, TestResult.TestStates.TestOK, out error), error);
                // Point "Version" is not done yet, so the run has failed and TestPassed is 0.
                Assert.True(run.CalculateAllPassedState(out TestResult.TestStates state, out error), error);
                // Only "Voltage" has a state, so the calculated run state is TestFailed and
                // TestPassed is 0.
                Assert.Equal((TestResult.TestStates.TestFailed, (byte)0), (state, run.TestPassed));
                // TestPassed is set to 1 by hand, after the calculation, before the results are
                // written.
                run.TestPassed = 1;
                run.SetTestEndDate(DateTime.Now);
                Assert.True(run.WriteTestResultsIntoDatabase(out error), error);
                // Save attaches the serial number to the vehicle. Its return value only has to be
                // non-null.
                Assert.NotNull(run.Save((int)vehiclesId, "SN-0001"));

                var read = new TestResult();
                // A fresh TestResult reads the run back by its test ID and the vehicle ID.
                Assert.True(read.GetTestResultsForSingleDeviceFromDatabase(run.GetTestID(), (int)vehiclesId, out error), error);
                // Vehicle results are looked up by the point name.
                Assert.True(read.GetVehiclesResults("Voltage", out TestResult.VehiclesResultsClass vehicle, out error), error);
                Assert.Equal(("SN-0001", TestResult.TestStates.TestOK), (vehicle.GetSerialNumber(), vehicle.GetTestState()));
                Assert.True(vehicle.GetExtendedValue(out double volts, ValueTypes.BMS_Voltage, out error), error);
                Assert.Equal(3.7, volts);
            }
        }

        [Fact]
        public void DuplicatePointsAndExistingCourseNamesAreRefused()
        {
            // NominalValue's row checks run without any database.
            var edited = new NominalValue();
            Assert.True(edited.AddTestPointRow(new NominalValue.TestPointStruct { TestPointName = "Voltage", TestRunOrderNr = 1, Description = "a" }, out string error), error);
            Assert.True(edited.AddTestPointRow(new NominalValue.TestPointStruct { TestPointName = "Version", TestRunOrderNr = 1, Description = "b" }, out error), error);
            Assert.True(edited.CheckDoubleTestpointNames(out error), error);
            // Both rows have run order 1, so the run order check fails.
            Assert.False(edited.CheckDoubleRunOrderNumbers(out error));
            // The row is found by the name "Version" and its run order changes to 2, which clears
            // the clash.
            Assert.True(edited.ChangeTestpointData(new NominalValue.TestPointStruct { TestPointName = "Version", TestRunOrderNr = 2, Description = "b" }, out error), error);
            Assert.True(edited.CheckDoubleRunOrderNumbers(out error), error);
            Assert.True(edited.AddTestPointRow(new NominalValue.TestPointStruct { TestPointName = " voltage", TestRunOrderNr = 3, Description = "c" }, out error), error);
            // " voltage", with a leading space and a lower-case first letter, still counts as a
            // duplicate of "Voltage".
            Assert.False(edited.CheckDoubleTestpointNames(out error));

            using (new TestDatabase())
            {
                SaveCourse();
                var again = new UniversalTestCourse { TestName = "Course A", TestClass = "Vehicles", TestDescription = "again" };
                Assert.False(again.WriteNominalValueDataIntoDatabase(out error));
                // A second save under the name "Course A" fails, and the error text contains
                // "exists already".
                Assert.Contains("exists already", error);
            }
        }
    }
}
