using System;
using System.IO;

namespace Mindscape.SyroRia.Common.Diagnostics.Log
{
    /// <summary>
    /// A recorded diagnostics session: its folder until it is packaged, its zip package after.
    /// </summary>
    public class SessionDetail
    {
        public string SessionId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DirectoryInfo SessionDirectory { get; set; }
        public FileInfo SessionPackage { get; set; }
    }
}
