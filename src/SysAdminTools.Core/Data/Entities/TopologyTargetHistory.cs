using System;

namespace SysAdminTools.Core.Data.Entities
{
    public class TopologyTargetHistory
    {
        /// <summary>
        /// Each new instance gets a fresh key when constructed, so callers need not assign one
        /// before adding it to the context.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        // The last requested targets, normalised to comma-separated tokens
        public string Targets { get; set; } = string.Empty;

        // Outcome counts from last run
        public int LastDeviceCount { get; set; }
        public int LastTargetCount { get; set; }

        /// <summary>
        /// Defaults to the construction time in UTC, so a new row counts as used now.
        /// </summary>
        public DateTime LastUsedUtc { get; set; } = DateTime.UtcNow;

        // Optional bookkeeping
        public int UseCount { get; set; } = 1;
    }
}
