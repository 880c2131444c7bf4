/*
 * Manages login accounts, roles and permissions stored in the primary database's USER, ROLE,
 * PERMISSION, USER_ROLE and ROLE_PERMISSION tables. Every database method opens its own connection
 * from DbBasis.PrimaryDB, builds SQL by concatenating inputs passed through EscapeSql, fills a
 * typed or hand-built DataTable, and writes changes back with adapter.Update. Failures come back
 * as false or null, with the exception text in ErrorString. Two static values are shared:
 * currentPermission, which GetUserPermission fills and the listing methods and AddUser read, and
 * the user table name, which SetCurrentUser brackets on SQLite. A login runs SetCurrentUser, then
 * GetUserPermission, before anything that reads currentPermission.
 */
using DBLib;
using static DBLib.DataSets.BaseTables;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace TorvaVex.Functions
{
    public static partial class UserManager
    {
        /// <summary>
        /// Appended to every password before hashing in MD5Encrypt, so stored PASSWORD values only
        /// match when hashed with this same string; changing it makes every existing stored hash
        /// fail the check in SetCurrentUser.
        /// </summary>
        private static string YAN = "YOUR_PASSWORD_SALT";
        /// <summary>
        /// Backing field for currentPermission; it stays null until GetUserPermission runs for the
        /// first time.
        /// </summary>
        private static PermissionInfo ma;
        /// <summary>
        /// Only this class can replace it, through GetUserPermission. GetUsers, GetRoles and
        /// GetPermissions read its Account to decide what to hide, and AddUser stamps it into
        /// OPERATOR. If it is still null when they run, the resulting NullReferenceException is
        /// caught and they return null or false.
        /// </summary>
        public static PermissionInfo currentPermission
        {
            get { return ma; }
            private set { ma = value; }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside the quoted SQL literal it is
        /// concatenated into, e.g. O'Neil becomes O''Neil. A null input returns null, which string
        /// concatenation turns into an empty literal ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Checks that an active account exists and, if CheckPassword is set, that the password
        /// hashes to the stored value, then records the login time. It does not load permissions;
        /// GetUserPermission must be called afterwards for currentPermission to reflect this
        /// account.
        /// </summary>
        public static bool SetCurrentUser(string Account, string Password, bool CheckPassword, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                // This assignment changes the shared static table name, so it holds for every
                // later query in the class. Methods called before the first SetCurrentUser use the
                // unbracketed name.
                if (baseDbConnection.ConnectionInfo.DbType == BatteryDbTypes.SQLITE)
                    user = "[USER]";
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    // The STATUS = 1 filter means accounts that DeleteUser has set to 0 cannot log
                    // in.
                    string sql = "SELECT * FROM " + user + " WHERE ACCOUNT='" + EscapeSql(Account) + "' and STATUS = 1";
                    // Methods here take the overload with a command builder wherever they later
                    // call Update, and the plain overload where they only read.
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    USERDataTable userTable = new USERDataTable();
                    adapter.Fill(userTable);

                    // The not-found and wrong-password paths return false with ErrorString left
                    // empty. A caller can tell them apart from a database failure, which fills
                    // ErrorString.
                    if (userTable.Rows.Count == 0)
                    {
                        return false;
                    }
                    if (CheckPassword)
                    {
                        // Only the first matching row is checked. With CheckPassword false the
                        // password is ignored entirely, and the login time is still updated.
                        if (userTable[0].PASSWORD != MD5Encrypt(Password))
                            return false;
                    }
                    // The login time is written back only on success, after the password check has
                    // passed.
                    userTable[0].LOGIN_TIME = DateTime.Now;
                    adapter.Update(userTable);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Loads the permission identifiers and a role id for an account into currentPermission. It
        /// returns true on success and false with the exception text on failure.
        /// </summary>
        public static bool GetUserPermission(string Account, out string ErrorString)
        {
            ErrorString = string.Empty;
            // currentPermission is replaced before the try block. Any failure therefore leaves a
            // fresh PermissionInfo rather than the previous account's permissions.
            currentPermission = new PermissionInfo();
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    // The join yields one row per role-and-permission pair of an active account. A
                    // user with two roles that share a permission gets that identifier once per
                    // role.
                    string sql = "SELECT USER.ACCOUNT, PERMISSION.PERMISSION_IDENTIFY, USER_ROLE.ROLE_UID FROM " + user + ", USER_ROLE, ROLE_PERMISSION, PERMISSION WHERE USER.ACCOUNT='" + EscapeSql(Account)
                            + "'and USER.UID = USER_ROLE.USER_UID and USER_ROLE.ROLE_UID = ROLE_PERMISSION.ROLE_UID and ROLE_PERMISSION.PERMISSION_UID = PERMISSION.UID and USER.STATUS = 1";
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection);
                    DataTable infoDataTable = new DataTable();
                    // Fill maps the result columns onto these pre-declared columns by name.
                    // Because ROLE_UID is declared as string here, it is parsed back to an integer
                    // below.
                    infoDataTable.Columns.Add("ACCOUNT", typeof(string));
                    infoDataTable.Columns.Add("PERMISSION_IDENTIFY", typeof(string));
                    infoDataTable.Columns.Add("ROLE_UID", typeof(string));
                    adapter.Fill(infoDataTable);

                    foreach (DataRow dataRow in infoDataTable.Rows)
                    {
                        if (dataRow["PERMISSION_IDENTIFY"] != null)
                        {
                            currentPermission.Permission_identify.Add(dataRow["PERMISSION_IDENTIFY"].ToString());
                        }
                    }

                    // Account is assigned before RoleId is read. If the query returned no rows,
                    // currentPermission keeps this account with no permissions added even though
                    // the method then returns false.
                    currentPermission.Account = Account;
                    // RoleId comes from the first row only. For an account holding roles 2 and 5,
                    // it is whichever of those rows the database returned first. With zero rows,
                    // Rows[0] throws and the catch returns false.
                    currentPermission.RoleId = Int32.Parse(infoDataTable.Rows[0]["ROLE_UID"].ToString());

                    return true;
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns the permission identifiers linked to a role name. The list is empty when the
        /// role does not exist or has no permissions, and null only when an exception occurred.
        /// </summary>
        public static List<string> GetRolePermission(string RoleName, out string ErrorString)
        {
            ErrorString = string.Empty;
            List<string> ps = new List<string>();
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    string sql = "SELECT PERMISSION.PERMISSION_IDENTIFY FROM ROLE, ROLE_PERMISSION, PERMISSION WHERE ROLE.ROLE_NAME='" + EscapeSql(RoleName)
                            + "'and ROLE_PERMISSION.PERMISSION_UID = PERMISSION.UID and ROLE_PERMISSION.ROLE_UID = ROLE.UID";
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection);
                    DataTable infoDataTable = new DataTable();
                    infoDataTable.Columns.Add("PERMISSION_IDENTIFY", typeof(string));
                    adapter.Fill(infoDataTable);

                    foreach (DataRow dataRow in infoDataTable.Rows)
                    {
                        if (dataRow["PERMISSION_IDENTIFY"] != null)
                        {
                            ps.Add(dataRow["PERMISSION_IDENTIFY"].ToString());
                        }
                    }
                    return ps;
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Links a permission to a role, identified by name, unless that link already exists. The
        /// method returns true in both cases.
        /// </summary>
        public static bool AddRolePermission(string RoleName, int PermissionID, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    string sql = "SELECT UID FROM ROLE WHERE ROLE_NAME ='" + EscapeSql(RoleName)
                            + "'";
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    ROLEDataTable roleTable = new ROLEDataTable();
                    adapter.Fill(roleTable);
                    // An unknown role name leaves roleTable empty, so indexing row 0 throws and
                    // the method returns false. With duplicate names, the first row wins.
                    Int64 RoleId = roleTable[0].UID;
                    // This query only serves to see whether the role/permission pair is already
                    // present before inserting.
                    sql = "SELECT ROLE_PERMISSION.PERMISSION_UID, ROLE_PERMISSION.ROLE_UID FROM ROLE_PERMISSION, ROLE WHERE ROLE_PERMISSION.PERMISSION_UID = "
                        + PermissionID + " and ROLE_PERMISSION.ROLE_UID = " + RoleId;
                    adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    ROLE_PERMISSIONDataTable rolePermissionTable = new ROLE_PERMISSIONDataTable();
                    adapter.Fill(rolePermissionTable);

                    // For example, with role UID 3 and PermissionID 7, a new (7, 3) row is
                    // inserted only when no such pair came back. Otherwise nothing is written.
                    if (rolePermissionTable.Rows.Count <= 0)
                    {
                        ROLE_PERMISSIONRow rolePermission = rolePermissionTable.NewROLE_PERMISSIONRow();
                        rolePermission.PERMISSION_UID = PermissionID;
                        rolePermission.ROLE_UID = RoleId;
                        rolePermissionTable.AddROLE_PERMISSIONRow(rolePermission);
                        // Update runs through the second adapter, the one filled with the
                        // ROLE_PERMISSION query, and inserts the single added row.
                        adapter.Update(rolePermissionTable);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Removes the link between a role, identified by name, and a permission id. It returns
        /// true whether or not the link existed, and false only on an exception such as an unknown
        /// role.
        /// </summary>
        public static bool DeleteRolePermission(string RoleName, int PermissionID, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    string sql = "SELECT UID FROM ROLE WHERE ROLE_NAME ='" + EscapeSql(RoleName)
                            + "'";
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    ROLEDataTable roleTable = new ROLEDataTable();
                    adapter.Fill(roleTable);
                    Int64 RoleId = roleTable[0].UID;

                    sql = "SELECT * FROM ROLE_PERMISSION WHERE ROLE_PERMISSION.PERMISSION_UID = "
                        + PermissionID + " and ROLE_PERMISSION.ROLE_UID = " + RoleId;
                    adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    ROLE_PERMISSIONDataTable rolePermissionTable = new ROLE_PERMISSIONDataTable();
                    adapter.Fill(rolePermissionTable);

                    if (rolePermissionTable.Rows.Count > 0)
                    {
                        // The DELETE text is given to the adapter, and the removal happens when
                        // Fill runs it. The refilled table has no rows, so the following Update
                        // has nothing to write.
                        sql = "DELETE FROM ROLE_PERMISSION WHERE ROLE_PERMISSION.PERMISSION_UID = "
                        + PermissionID + " and ROLE_PERMISSION.ROLE_UID = " + RoleId;
                        adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                        rolePermissionTable = new ROLE_PERMISSIONDataTable();
                        adapter.Fill(rolePermissionTable);
                        adapter.Update(rolePermissionTable);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns the salted MD5 digest as lowercase hex. The 16 hash bytes always yield 32
        /// characters. SetCurrentUser compares against this form, and AddUser and EditUser store
        /// it.
        /// </summary>
        public static string MD5Encrypt(string password)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5
                = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // The salt goes after the password, so "abc" is hashed as "abc" followed by YAN,
            // encoded as UTF-8.
            password += YAN;
            byte[] result = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte b in result)
            {
                // Convert.ToString with base 16 gives lowercase digits without padding, so byte
                // 0x0A becomes "a" and byte 0xFF becomes "ff".
                int c = b & 0xff;
                string s = Convert.ToString(c, 16);
                // Padding single digits, e.g. "a" to "0a", keeps every byte at two characters.
                // Without it, digests could not be compared as fixed-width strings.
                if (s.Length == 1)
                    s = "0" + s;
                sb.Append(s);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists active accounts with their role names, one row per user-role link, ordered by user
        /// UID. It returns null with ErrorString set on failure.
        /// </summary>
        public static DataTable GetUsers(out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("SELECT USER.ACCOUNT, ROLE.ROLE_NAME FROM " + user + ", USER_ROLE, ROLE where (ROLE.UID = USER_ROLE.ROLE_UID and USER.UID = USER_ROLE.USER_UID and USER.STATUS = 1) ");
                    // Only the account named exactly "admin" sees rows whose role is superadmin.
                    // With no wildcard in the pattern, the like test drops just that one name.
                    if (UserManager.currentPermission.Account != "admin")
                        sql.Append("and ROLE_NAME not like 'superadmin' ");
                    sql.Append("order by USER.UID");
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql.ToString(), connection);
                    DataTable infoDataTable = new DataTable();
                    infoDataTable.Columns.Add("UID", typeof(Int32));
                    infoDataTable.Columns.Add("ACCOUNT", typeof(string));
                    infoDataTable.Columns.Add("ROLE_NAME", typeof(string));
                    adapter.Fill(infoDataTable);
                    return infoDataTable;
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Lists roles ordered by UID, hiding the superadmin role from every account except
        /// "admin". It returns null on failure.
        /// </summary>
        public static DataTable GetRoles(out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("SELECT UID, ROLE_NAME, REMARK FROM ROLE ");
                    if (UserManager.currentPermission.Account != "admin")
                        sql.Append("WHERE ROLE_NAME not like 'superadmin' ");
                    sql.Append("order by UID");
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql.ToString(), connection);
                    DataTable infoDataTable = new DataTable();
                    infoDataTable.Columns.Add("UID", typeof(Int32));
                    infoDataTable.Columns.Add("ROLE_NAME", typeof(string));
                    infoDataTable.Columns.Add("REMARK", typeof(string));
                    adapter.Fill(infoDataTable);
                    return infoDataTable;
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Lists permissions ordered by UID. It returns null on failure.
        /// </summary>
        public static DataTable GetPermissions(out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("SELECT UID, PERMISSION_NAME, PERMISSION_IDENTIFY FROM PERMISSION ");
                    // For any account other than "admin", the permission whose identifier is
                    // BatteryThreshold is left out of the list.
                    if (UserManager.currentPermission.Account != "admin")
                        sql.Append("WHERE PERMISSION_IDENTIFY not like 'BatteryThreshold' ");
                    sql.Append("order by UID");
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql.ToString(), connection);
                    DataTable infoDataTable = new DataTable();
                    infoDataTable.Columns.Add("UID", typeof(Int32));
                    infoDataTable.Columns.Add("PERMISSION_NAME", typeof(string));
                    infoDataTable.Columns.Add("PERMISSION_IDENTIFY", typeof(string));
                    adapter.Fill(infoDataTable);
                    return infoDataTable;
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Creates an active account with a hashed password and links it to one role. It returns
        /// false with "The Name has existed!" if an active account already uses the name.
        /// </summary>
        public static bool AddUser(string userName, int RoleID, string password, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                // Throwing here lands in the catch below, so a missing primary database yields
                // false with the exception text in ErrorString.
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    string sql = "SELECT * FROM " + user + " WHERE ACCOUNT='" + EscapeSql(userName) + "' and STATUS = 1";
                    USERDataTable userDataTable = new USERDataTable();
                    DbCommandBuilder builder;
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    adapter.Fill(userDataTable);

                    // Only active rows are matched, so a name freed by DeleteUser (STATUS 0) can
                    // be added again as a new row.
                    if (userDataTable.Count > 0)
                    {
                        ErrorString = "The Name has existed!";
                        return false;
                    }

                    USERRow userRow = userDataTable.NewUSERRow();
                    userRow.ACCOUNT = userName;
                    userRow.CREATE_TIME = DateTime.Now;
                    userRow.LOGIN_TIME = DateTime.Now;
                    // OPERATOR records who created the account. It needs GetUserPermission to have
                    // run; otherwise the null currentPermission throws and the method returns
                    // false before anything is written.
                    userRow.OPERATOR = currentPermission.Account;
                    userRow.PASSWORD = MD5Encrypt(password);
                    userRow.REMARK = "";
                    userRow.STATUS = 1;
                    userRow.TOKEN = "";
                    userRow.UPDATE_TIME = DateTime.Now;
                    userRow.VERSION = 1;
                    // New accounts are always placed in division 1, with VERSION 1 and empty
                    // REMARK and TOKEN.
                    userRow.DIVISION_UID = 1;
                    userDataTable.AddUSERRow(userRow);
                    adapter.Update(userDataTable);

                    // UID is never set above, so the same query is run again to read back the
                    // stored row and learn its UID for the USER_ROLE link.
                    adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    userDataTable = new USERDataTable();
                    adapter.Fill(userDataTable);

                    USER_ROLEDataTable userRoleDataTable = new USER_ROLEDataTable();
                    USER_ROLERow userRoleRow = userRoleDataTable.NewUSER_ROLERow();
                    userRoleRow.ROLE_UID = RoleID;
                    userRoleRow.USER_UID = userDataTable[0].UID;
                    userRoleDataTable.AddUSER_ROLERow(userRoleRow);
                    DbCommandBuilder builder_role;
                    // This adapter's query is used only as the basis for Update, which inserts the
                    // one new USER_ROLE row. If this step throws, the user row already written
                    // above stays, and the method returns false.
                    DbDataAdapter adapter_role = baseDbConnection.GetDataAdapter("Select * from USER_ROLE", connection, out builder_role);
                    adapter_role.Update(userRoleDataTable);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Soft-deletes an active account by setting STATUS to 0 and stamping UPDATE_TIME; the row
        /// itself is kept.
        /// </summary>
        public static bool DeleteUser(string userName, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                string sql = "SELECT * FROM " + user + " WHERE ACCOUNT='" + EscapeSql(userName) + "' and STATUS = 1";
                USERDataTable userDataTable = new USERDataTable();
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    adapter.Fill(userDataTable);
                    // Exactly one active match is required, so zero matches or duplicate active
                    // names are both rejected with the same message.
                    if (userDataTable.Count != 1)
                    {
                        ErrorString = "Delete not available user";
                        return false;
                    }
                    // STATUS 0 hides the account from every query in this class, since each of
                    // them filters on STATUS = 1.
                    userDataTable[0].STATUS = 0;
                    userDataTable[0].UPDATE_TIME = DateTime.Now;
                    adapter.Update(userDataTable);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Sets a new password and role for an active account. The password is always rewritten, so
        /// callers must pass the plain password even when only the role changes.
        /// </summary>
        public static bool EditUser(string userName, int RoleID ,string password, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    USERDataTable infoDataTable = new USERDataTable();

                    DbCommandBuilder builder;
                    string sql = "SELECT * FROM " + user + " WHERE ACCOUNT='" + EscapeSql(userName)
                        + "' and STATUS = 1";
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);

                    adapter.Fill(infoDataTable);
                    if (infoDataTable.Count != 1)
                    {
                        ErrorString = "not available user";
                        return false;
                    }
                    // The argument is hashed again here. Passing the stored hash instead of the
                    // plain text would store a hash of a hash, and the account could no longer log
                    // in with its old password.
                    infoDataTable[0].PASSWORD = MD5Encrypt(password);
                    // The password is saved before the role is touched. A failure in the role step
                    // below still leaves the new password in place while the method returns false.
                    adapter.Update(infoDataTable);
                    
                    DbCommandBuilder builder_role;
                    USER_ROLEDataTable userRoleDataTable = new USER_ROLEDataTable();
                    DbDataAdapter adapter_role = baseDbConnection.GetDataAdapter("SELECT * from USER_ROLE where USER_UID = " + infoDataTable[0].UID, connection, out builder_role);
                    adapter_role.Fill(userRoleDataTable);
                    // Only the first USER_ROLE row for this user is changed. A user with no
                    // USER_ROLE row makes this index throw, so the method returns false.
                    userRoleDataTable[0].ROLE_UID = RoleID;
                    adapter_role.Update(userRoleDataTable);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Inserts a new role with the given remark. It returns false with "The Role has existed!"
        /// if the name is already used.
        /// </summary>
        public static bool AddRole(string roleName, string memo, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                string sql = "SELECT * FROM ROLE WHERE ROLE_NAME ='" + EscapeSql(roleName) + "'";
                ROLEDataTable roleDataTable = new ROLEDataTable();
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    adapter.Fill(roleDataTable);

                    if (roleDataTable.Count > 0)
                    {
                        ErrorString = "The Role has existed!";
                        return false;
                    }

                    ROLERow role = roleDataTable.NewROLERow();
                    role.CREATE_TIME = DateTime.Now;
                    role.UPDATE_TIME = DateTime.Now;
                    role.VERSION = 0;
                    role.ROLE_NAME = roleName;
                    role.REMARK = memo;
                    roleDataTable.AddROLERow(role);
                    adapter.Update(roleDataTable);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Deletes the ROLE row with this name, then checks that it is gone. USER_ROLE and
        /// ROLE_PERMISSION rows pointing at it are not changed by this method.
        /// </summary>
        public static bool DeleteRole(string roleName, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                string sql = "SELECT * FROM ROLE WHERE ROLE_NAME ='" + EscapeSql(roleName) + "'";
                ROLEDataTable roleDataTable = new ROLEDataTable();
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    // This plain adapter is used only to count matches; exactly one row must exist
                    // before the delete runs.
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection);
                    adapter.Fill(roleDataTable);
                    if (roleDataTable.Count != 1)
                    {
                        ErrorString = "Delete not available role";
                        return false;
                    }
                    DbCommandBuilder builder;
                    // As in DeleteRolePermission, the DELETE runs when Fill executes it, and the
                    // Update that follows has no rows to write.
                    sql = "DELETE FROM ROLE WHERE ROLE_NAME ='" + EscapeSql(roleName) + "'";
                    adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    roleDataTable = new ROLEDataTable();
                    adapter.Fill(roleDataTable);
                    adapter.Update(roleDataTable);

                    // Re-reading by name confirms the delete. The method returns true only when no
                    // row remains; otherwise control falls through to return false with
                    // ErrorString still empty.
                    sql = "SELECT * FROM ROLE WHERE ROLE_NAME ='" + EscapeSql(roleName) + "'";
                    adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    roleDataTable = new ROLEDataTable();
                    adapter.Fill(roleDataTable);
                    if (roleDataTable.Count == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Only REMARK can change. The role name is the lookup key, so renaming is not possible
        /// here.
        /// </summary>
        public static bool EditRole(string roleName, string memo, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                string sql = "SELECT * FROM ROLE WHERE ROLE_NAME ='" + EscapeSql(roleName) + "'";
                ROLEDataTable roleDataTable = new ROLEDataTable();
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    adapter.Fill(roleDataTable);
                    if (roleDataTable.Count != 1)
                    {
                        ErrorString = "not available role";
                        return false;
                    }
                    roleDataTable[0].REMARK = memo;
                    adapter.Update(roleDataTable);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Inserts a permission. The duplicate check is on PERMISSION_NAME only, so two names may
        /// carry the same PERMISSION_IDENTIFY.
        /// </summary>
        public static bool AddPermission(string PermissionName, string PermissionIdentify, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                string sql = "SELECT * FROM PERMISSION WHERE PERMISSION_NAME ='" + EscapeSql(PermissionName) + "'";
                PERMISSIONDataTable PermissionDataTable = new PERMISSIONDataTable();
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    adapter.Fill(PermissionDataTable);

                    if (PermissionDataTable.Count > 0)
                    {
                        ErrorString = "The Permission has existed!";
                        return false;
                    }

                    PERMISSIONRow Permission = PermissionDataTable.NewPERMISSIONRow();
                    Permission.CREATE_TIME = DateTime.Now;
                    Permission.UPDATE_TIME = DateTime.Now;
                    Permission.VERSION = 0;
                    Permission.PERMISSION_NAME = PermissionName;
                    Permission.PERMISSION_IDENTIFY = PermissionIdentify;
                    Permission.REMARK = "";
                    PermissionDataTable.AddPERMISSIONRow(Permission);
                    adapter.Update(PermissionDataTable);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Finds exactly one permission by name and replaces its identifier. Rows in
        /// ROLE_PERMISSION refer to the permission's UID, so existing role links keep pointing at
        /// it.
        /// </summary>
        public static bool EditPermission(string PermissionName, string PermissionIdentify, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                string sql = "SELECT * FROM PERMISSION WHERE PERMISSION_NAME ='"
                    + EscapeSql(PermissionName) + "'";
                PERMISSIONDataTable PermissionDataTable = new PERMISSIONDataTable();
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    adapter.Fill(PermissionDataTable);
                    if (PermissionDataTable.Count != 1)
                    {
                        ErrorString = "not available Permission";
                        return false;
                    }
                    PermissionDataTable[0].PERMISSION_IDENTIFY = PermissionIdentify;
                    adapter.Update(PermissionDataTable);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Deletes the permission with this identifier, using the same count, delete-via-Fill and
        /// re-check sequence as DeleteRole. It returns true only when no row with the identifier
        /// remains afterwards.
        /// </summary>
        public static bool DeletePermission(string PermissionIdentify, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                if (baseDbConnection == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }
                string sql = "SELECT * FROM PERMISSION WHERE PERMISSION_IDENTIFY ='" + EscapeSql(PermissionIdentify) + "'";
                PERMISSIONDataTable PermissionDataTable = new PERMISSIONDataTable();
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter(sql, connection);
                    adapter.Fill(PermissionDataTable);
                    if (PermissionDataTable.Count != 1)
                    {
                        ErrorString = "Delete not available Permission";
                        return false;
                    }
                    DbCommandBuilder builder;
                    sql = "DELETE FROM PERMISSION WHERE PERMISSION_IDENTIFY ='" + EscapeSql(PermissionIdentify) + "'";
                    adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    PermissionDataTable = new PERMISSIONDataTable();
                    adapter.Fill(PermissionDataTable);
                    adapter.Update(PermissionDataTable);

                    sql = "SELECT * FROM PERMISSION WHERE PERMISSION_IDENTIFY ='" + EscapeSql(PermissionIdentify) + "'";
                    adapter = baseDbConnection.GetDataAdapter(sql, connection, out builder);
                    PermissionDataTable = new PERMISSIONDataTable();
                    adapter.Fill(PermissionDataTable);
                    if (PermissionDataTable.Count == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// The user table name that queries concatenate in. SetCurrentUser replaces it with the
        /// bracketed form on SQLite, and the change lasts for the life of the process.
        /// </summary>
        private static string user = "USER";
    }


}
