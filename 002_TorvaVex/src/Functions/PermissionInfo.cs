/*
 * Holds an account name, its role id and its permission strings as a plain settable data object.
 */
using System.Collections.Generic;

namespace TorvaVex.Functions {
    /// <summary>
    /// 权限配置
    /// </summary>
    public class PermissionInfo {
        public string Account { get; set; }
        /// <summary>
        /// 权限组Id
        /// </summary>
        public int RoleId { get; set; }
        /// <summary>
        /// 权限
        /// </summary>
        public List<string> Permission_identify { get; set; }

        public PermissionInfo() {
            // Starting with an empty list lets callers add permissions at once, though the public
            // setter can still replace it, even with null.
            this.Permission_identify = new List<string>();
        }
    }
}
