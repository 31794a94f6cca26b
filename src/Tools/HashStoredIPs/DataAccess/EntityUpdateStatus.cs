/*
 * Pairs an entity name with a count of updated records.
 */
namespace Sitecore.Tools.HashStoredIPs.DataAccess
{
    internal class EntityUpdateStatus
    {
        public string Name { get; set; }
        public long Updated { get; set; }
    }
}
