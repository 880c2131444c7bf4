/*
 * Each database test opens a TestDatabase in a using block and works inside it through the static
 * DatabaseConnection.MainDBAccess or DbBasis.PrimaryDB. The tests check that DBLib connects and
 * reports the languages held in TRANSLATION, hands out new ids from cached blocks without repeats,
 * keeps id blocks apart under concurrent callers, and carries rows through insert, read, update
 * and delete across its three adapter kinds. The last test runs without a TestDatabase and expects
 * connecting with a wrong password to throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using DBLib;
using static DBLib.DataSets.BaseTables;
using Xunit;

namespace TorvaVex.Tests
{
    public class DBLibTests
    {
        [Fact]
        public void ConnectsAndListsLanguages()
        {
            using (new TestDatabase())
            {
                BaseDbConnection db = DatabaseConnection.MainDBAccess.myDB.BaseDbConnection;
                Assert.NotEmpty(db.ConnectDatabase());
                Assert.Equal(new[] { "en", "zh" }, db.GetAvailableLanguages());
                using (DbConnection connection = db.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    // The command builder returned with the adapter supplies the insert command
                    // that adapter.Update needs for the added rows.
                    DbDataAdapter adapter = db.GetDataAdapter("SELECT * FROM TRANSLATION", connection, out builder);
                    DataTable table = new DataTable();
                    adapter.Fill(table);
                    // Both rows use the language code "xx", which is not yet present, so the list
                    // checked after Update must grow by exactly that one entry.
                    table.Rows.Add(null, "xx", "Login_UI", "a", "x");
                    table.Rows.Add(null, "xx", "Login_UI", "b", "y");
                    adapter.Update(table);
                }
                Assert.Equal(new[] { "en", "zh", "xx" }, db.GetAvailableLanguages());
            }
        }

        [Fact]
        public void GetNewIdHandsOutEachIdOnce()
        {
            using (new TestDatabase())
            {
                VehiclesDBAccess access = DatabaseConnection.MainDBAccess;
                long id = 0;
                string error = null;
                var ids = new List<long>();
                for (int i = 0; i < 6; i++)
                {
                    // A block of 3 at the second call, and again at the fourth while one id of
                    // the first block is still cached (the refill that replaces a cached block).
                    if (i == 1 || i == 3)
                        access.setIDCachSize(3);
                    Assert.Equal(DBLib.Errors.ErrorCode.ALL_OK, access.getNewID("VEHICLES", "VEHICLES_ID", ref id, ref error));
                    ids.Add(id);
                }
                // Trace: call 0 gets 1 with no block. Call 1 sets a size of 3, takes the block 2,
                // 3, 4 and returns 2, and call 2 returns 3. Call 3 sets the size again, so cached
                // 4 is dropped and the block 5, 6, 7 is taken. Calls 4 and 5 return 6 and 7.
                Assert.Equal(new long[] { 1, 2, 3, 5, 6, 7 }, ids);
                // The last block ended at 7, so the table's next id must be 8.
                Assert.Equal(8, DbBasis.PrimaryDB.BaseDbConnection.GetNewId("VEHICLES"));
            }
        }

        [Fact]
        public void GetNewIdsIsSafeForConcurrentCallers()
        {
            using (new TestDatabase())
            {
                BaseDbConnection db = DbBasis.PrimaryDB.BaseDbConnection;
                // The table's row exists first, so the callers meet on the locking UPDATE.
                db.GetNewId("VEHICLES_TEST");
                var ids = new List<int>();
                Parallel.For(0, 8, i =>
                {
                    IdContainer block = db.GetNewIds("VEHICLES_TEST", 5);
                    // List<int> is not thread-safe; the lock serializes the adds and keeps each
                    // block's ids together.
                    lock (ids)
                        while (block.NumberOfUnusedIds > 0)
                            ids.Add(block.GetNextID());
                });
                ids.Sort();
                Assert.Equal(40, ids.Count);
                // The first GetNewId took 1, so 8 blocks of 5 must cover exactly 2 through 41.
                Assert.Equal(2, ids[0]);
                Assert.Equal(41, ids[39]);
                // A HashSet of the same size shows that no id was handed out twice.
                Assert.Equal(ids.Count, new HashSet<int>(ids).Count);
            }
        }

        [Fact]
        public void AdaptersInsertReadUpdateAndDeleteRows()
        {
            using (new TestDatabase())
            {
                BaseDbConnection db = DbBasis.PrimaryDB.BaseDbConnection;
                DateTime testDate = new DateTime(2024, 5, 6, 7, 8, 9);
                // Insert through the transaction adapter, as TestResult.WriteFinishedCode does.
                using (DbConnection connection = db.GetNewConnection())
                {
                    connection.Open();
                    DbTransaction transaction = connection.BeginTransaction();
                    DbDataAdapter adapter = db.GetDataAdapter("SELECT * FROM VEHICLES", connection, transaction);
                    VEHICLESDataTable table = new VEHICLESDataTable();
                    adapter.Fill(table);
                    VEHICLESRow row = table.NewVEHICLESRow();
                    // The id is set by hand here, not taken from GetNewId.
                    row.VEHICLES_ID = 7;
                    row.SERIALNR = "SN-1";
                    row.TEST_DATE = testDate;
                    table.AddVEHICLESRow(row);
                    adapter.Update(table);
                    transaction.Commit();
                }
                // Read back and change through ZRDataAdapter, as TestCourse and TestResult do.
                IDbConnection zrConnection = DbBasis.PrimaryDB.GetDbConnection();
                zrConnection.Open();
                ZRDataAdapter zrAdapter = DbBasis.PrimaryDB.ZRDataAdapter("SELECT * FROM VEHICLES", zrConnection);
                VEHICLESDataTable read = new VEHICLESDataTable();
                zrAdapter.Fill(read);
                Assert.Equal("SN-1", read[0].SERIALNR);
                // Compared exactly, so the stored date must keep every component of testDate.
                Assert.Equal(testDate, read[0].TEST_DATE);
                IDbTransaction zrTransaction = zrConnection.BeginTransaction();
                read[0].SERIALNR = "SN-2";
                // Update returns the number of rows written; only the one edited row may count.
                Assert.Equal(1, zrAdapter.Update(read, zrTransaction));
                zrTransaction.Commit();
                zrConnection.Close();
                // Delete through the adapter with a command builder, as UserManager does.
                using (DbConnection connection = db.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    DbDataAdapter adapter = db.GetDataAdapter("SELECT * FROM VEHICLES", connection, out builder);
                    VEHICLESDataTable table = new VEHICLESDataTable();
                    adapter.Fill(table);
                    Assert.Equal("SN-2", table[0].SERIALNR);
                    table[0].Delete();
                    adapter.Update(table);
                    table.Clear();
                    // Fill returns the number of rows loaded, so 0 after the cleared table is
                    // refilled shows the delete reached the database.
                    Assert.Equal(0, db.GetDataAdapter("SELECT * FROM VEHICLES", connection).Fill(table));
                }
            }
        }

        [Fact]
        public void ConnectDatabaseThrowsWhenTheLoginFails()
        {
            DbConnectionInfo info = new DatabaseConnection(0, "MainDataBase").ConnectionInfo;
            // Spoiling the password taken from the main database's connection info makes the login
            // fail.
            info.Password += "-wrong";
            DbBasis db = null;
            VehiclesDBAccess access = new VehiclesDBAccess(info, ref db);
            Assert.ThrowsAny<Exception>(() => access.myDB.BaseDbConnection.ConnectDatabase());
        }
    }
}
