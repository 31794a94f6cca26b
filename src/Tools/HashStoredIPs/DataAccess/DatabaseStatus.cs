/*
 * Collects per-entity counts of hashed and unhashed IP addresses plus a processing time, and
 * renders them as a fixed-width text report. The indexer creates entries on demand, so a caller
 * can write status["X"].Hashed = n with no setup. Entities are printed in the order they were
 * first requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sitecore.Tools.HashStoredIPs.DataAccess
{
    internal class DatabaseStatus
    {
        private const string SeperatorLine = "___________________________________________________";
        private const string StatusHeadline = "Database Status:";
        private const string EntityHeadlineFmt = "  {0}:";
        /// <summary>
        /// The field widths right-align the numbers in one column.
        /// </summary>
        private const string HashedIpAddressesFmt = "    Hashed IP addresses: {0,20}";
        private const string ProcessTimeFmt = "  Processing time: {0,26}";
        private const string TotalItemsFmt = "    Total Items: {0,28}";
        /// <summary>
        /// The arrow marks the unhashed count in the report.
        /// </summary>
        private const string UnHashedIpAddressesFmt = "    Unhashed IP addresses: {0,18}   <--";
        private readonly List<EntityStatus> entityStatusList;

        public DatabaseStatus()
        {
            this.entityStatusList = new List<EntityStatus>();
        }

        public EntityStatus this[string name]
        {
            get
            {
                // string.Equals is ordinal and case-sensitive, so "Visits" and "visits" would
                // become two entries.
                EntityStatus item = (from entityStatus in this.entityStatusList
                                     where entityStatus.Name.Equals(name)
                                     select entityStatus).FirstOrDefault();
                if (item == null)
                {
                    item = new EntityStatus(name);
                    this.entityStatusList.Add(item);
                }
                return item;
            }
        }

        public TimeSpan ProcessingTime
        {
            get;
            set;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine().AppendLine(StatusHeadline).AppendLine();
            foreach (EntityStatus status in this.entityStatusList)
            {
                builder.AppendLine(string.Format(EntityHeadlineFmt, status.Name));
                builder.AppendLine(string.Format(HashedIpAddressesFmt, status.Hashed));
                builder.AppendLine(string.Format(UnHashedIpAddressesFmt, status.NotHashed));
                builder.AppendLine(string.Format(TotalItemsFmt, status.TotalCount));
                builder.AppendLine();
            }
            // TimeSpan prints in its default form, for example 00:01:05.2500000.
            builder.AppendLine(string.Format(ProcessTimeFmt, this.ProcessingTime));
            builder.AppendLine(SeperatorLine);
            return builder.ToString();
        }
    }
}
