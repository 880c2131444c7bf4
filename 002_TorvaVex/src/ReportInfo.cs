/*
 * Holds one loaded report as read-only values: name, frame number, creation time, content bytes
 * and pass flag, all set once by the constructor and exposed through getters with private setters.
 * ReportManager.LoadReport builds these with the content already unzipped.
 */
using System;

namespace TorvaVex
{
    public class ReportInfo
    {
        private string _ReportName;
        private string _FrameNr;
        private DateTime _CreateTime;
        private byte[] _TheData;
        private byte _IsPassed;
        public string ReportName { get => _ReportName; private set => _ReportName = value; }
        public string FrameNr { get => _FrameNr; private set => _FrameNr = value; }
        public DateTime CreateTime { get => _CreateTime; private set => _CreateTime = value; }
        public byte[] TheData { get => _TheData; private set => _TheData = value; }
        public byte IsPassed { get => _IsPassed; private set => _IsPassed = value; }
        public ReportInfo(string reportName, string frameNr, DateTime createTime, byte[] theData,byte isPassed)
        {
            ReportName = reportName;
            FrameNr = frameNr;
            CreateTime = createTime;
            // The array reference is stored as given, so later changes to the caller's array show
            // through TheData.
            TheData = theData;
            IsPassed = isPassed;
        }
    }
}
