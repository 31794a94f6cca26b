/*
 * Mutable counters for one named entity, filled in by a data context and printed by
 * DatabaseStatus, which finds it by Name.
 */
namespace Sitecore.Tools.HashStoredIPs.DataAccess
{
    internal class EntityStatus
    {
        public EntityStatus(string name)
        {
            this.Name = name;
        }

        public long Hashed { get; set; }
        public string Name { get; set; }
        public long NotHashed { get; set; }
        public long TotalCount { get; set; }
    }
}
