using System;

namespace TorvaVex
{
    /// <summary>
    /// One row of the report, account, role and permission grids. Each grid fills only the
    /// values it shows and passes empty ones for the rest.
    /// </summary>
    public class myDataRow
    {
        public string ReportName { get; set; }
        public string FrameNr { get; set; }
        public DateTime CreateTime { get; set; }
        public byte IsPassed { get; set; }
        public int ID { get; set; }
        public string Account { get; set; }
        public string RoleName { get; set; }
        public string Remark { get; set; }
        public string PermissionName { get; set; }
        public string PermissionIdentify { get; set; }
        /// <summary>
        /// Bound two-way to the row's check box in PermissionManager.
        /// </summary>
        public bool IsCheck { get; set; }

        public myDataRow(string reportName, string frameNr, DateTime createTime, byte isPassed, int id, string account,
            string roleName, string remark, string permissionName, string permissionIdentify, bool isCheck)
        {
            ReportName = reportName;
            FrameNr = frameNr;
            CreateTime = createTime;
            IsPassed = isPassed;
            ID = id;
            Account = account;
            RoleName = roleName;
            Remark = remark;
            PermissionName = permissionName;
            PermissionIdentify = permissionIdentify;
            IsCheck = isCheck;
        }
    }
}
