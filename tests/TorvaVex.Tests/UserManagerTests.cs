/*
 * These tests exercise UserManager's static login, permission, user and role calls against a fresh
 * TestDatabase. They rely on the admin account with password admin123 and role 1, which the tests
 * expect the database to start with. The one test without a TestDatabase points DbBasis.PrimaryDB
 * at an unreachable account instead. Each TestDatabase sets PrimaryDB again, so that change does
 * not carry into later tests.
 */
using System.Data;
using DBLib;
using TorvaVex.Functions;
using Xunit;

namespace TorvaVex.Tests
{
    public class UserManagerTests
    {
        [Fact]
        public void LogsInWithTheRightPasswordOnly()
        {
            using (new TestDatabase())
            {
                string error;
                Assert.True(UserManager.SetCurrentUser("admin", "admin123", true, out error), error);
                Assert.False(UserManager.SetCurrentUser("admin", "wrong", true, out error));
                // A wrong password or an unknown account returns false with an empty error. Error
                // text is reserved for faults such as a broken connection.
                Assert.Equal("", error);
                Assert.False(UserManager.SetCurrentUser("nobody", "admin123", true, out error));
                Assert.Equal("", error);
            }
        }

        [Fact]
        public void BrokenConnectionFillsErrorString()
        {
            // The MySQL account "nobody" cannot connect, so login fails inside the database call
            // and the error is filled.
            DbBasis.PrimaryDB = DbBasis.getDbObject(new DbConnectionInfo
            {
                DbType = BatteryDbTypes.MySQL, UrlOrPath = "localhost", DatabaseName = "torvavex", User = "nobody", Password = "none"
            });
            string error;
            Assert.False(UserManager.SetCurrentUser("admin", "admin123", true, out error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void LoadsTheUsersPermissions()
        {
            using (new TestDatabase())
            {
                string error;
                Assert.True(UserManager.GetUserPermission("admin", out error), error);
                Assert.Equal("admin", UserManager.currentPermission.Account);
                Assert.Equal(1, UserManager.currentPermission.RoleId);
                Assert.Contains("usermanagement", UserManager.currentPermission.Permission_identify);
                // The admin role holds 23 permission identifiers, and "usermanagement" is one of
                // them.
                Assert.Equal(23, UserManager.currentPermission.Permission_identify.Count);
            }
        }

        [Fact]
        public void AddsEditsAndDeletesUsersAndRoles()
        {
            using (new TestDatabase())
            {
                string error;
                // Admin's permissions are loaded into currentPermission before the role and user
                // calls. The result is not checked.
                UserManager.GetUserPermission("admin", out error);
                Assert.True(UserManager.AddRole("tester", "first", out error), error);
                // A second role with the same name is refused.
                Assert.False(UserManager.AddRole("tester", "again", out error));
                Assert.True(UserManager.EditRole("tester", "second", out error), error);
                // GetRoles returns a table; the role's UID is then used as the role ID for
                // AddUser.
                DataRow role = UserManager.GetRoles(out error).Select("ROLE_NAME = 'tester'")[0];
                Assert.Equal("second", role["REMARK"]);

                Assert.True(UserManager.AddUser("alice", (int)role["UID"], "secret1", out error), error);
                Assert.Single(UserManager.GetUsers(out error).Select("ACCOUNT = 'alice' AND ROLE_NAME = 'tester'"));
                // EditUser changes both the role (to 1) and the password, so only "secret2" logs
                // in afterwards.
                Assert.True(UserManager.EditUser("alice", 1, "secret2", out error), error);
                Assert.False(UserManager.SetCurrentUser("alice", "secret1", true, out error));
                Assert.True(UserManager.SetCurrentUser("alice", "secret2", true, out error), error);
                // Role 1 is listed under the name "superadmin".
                Assert.Single(UserManager.GetUsers(out error).Select("ACCOUNT = 'alice' AND ROLE_NAME = 'superadmin'"));

                Assert.True(UserManager.DeleteUser("alice", out error), error);
                Assert.False(UserManager.SetCurrentUser("alice", "secret2", true, out error));
                Assert.True(UserManager.DeleteRole("tester", out error), error);
                Assert.Empty(UserManager.GetRoles(out error).Select("ROLE_NAME = 'tester'"));
            }
        }

        [Fact]
        public void GrantsAndRevokesAPermission()
        {
            using (new TestDatabase())
            {
                string error;
                UserManager.GetUserPermission("admin", out error);
                UserManager.AddRole("tester", "", out error);
                Assert.True(UserManager.AddRolePermission("tester", 5, out error), error);
                // Granting the same permission a second time still succeeds, and the role lists it
                // once.
                Assert.True(UserManager.AddRolePermission("tester", 5, out error), error);
                // Permission 5 is listed as "bikediagnosis".
                Assert.Equal(new[] { "bikediagnosis" }, UserManager.GetRolePermission("tester", out error));
                Assert.True(UserManager.DeleteRolePermission("tester", 5, out error), error);
                Assert.Empty(UserManager.GetRolePermission("tester", out error));
            }
        }
    }
}
