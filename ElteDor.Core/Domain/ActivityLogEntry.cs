/*
 * Holds one audit-log record: an optional user id, user name, action, module, message and creation
 * time.
 */
using System;

namespace ElteDor.Core.Domain
{
    // Một dòng nhật ký hoạt động (audit).
    public class ActivityLogEntry
    {
        public long Id { get; set; }
        public long? UserId { get; set; }
        public string UserName { get; set; }
        public string Action { get; set; }
        public string Module { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
