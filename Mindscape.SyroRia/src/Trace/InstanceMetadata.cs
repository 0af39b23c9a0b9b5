/*
 * Holds the descriptive properties of a host instance and turns them into a tag dictionary.
 */
namespace Mindscape.SyroRia.Trace
{
    using System.Collections.Generic;

    public class InstanceMetadata : ITagPairSource
    {
        public string InstanceId { get; set; }
        public string Name { get; set; }
        public string PublicIpAddress { get; set; }
        public string PrivateIpAddress { get; set; }
        public string Location { get; set; }
        public string ResourceGroupName { get; set; }
        public string SecurityGroups { get; set; }

        /// <summary>
        /// Always returns all seven keys, even when values are null. Name is published as Hostname
        /// and PrivateIpAddress as LocalIPAddress. ResourceGroupName stays null when filled by the
        /// AWS loader, which never sets it.
        /// </summary>
        public IDictionary<string, string> GetTagPairs(int processId)
        {
            return new Dictionary<string, string>
            {
                ["InstanceId"] = InstanceId,
                ["Hostname"] = Name,
                ["PublicIPAddress"] = PublicIpAddress,
                ["LocalIPAddress"] = PrivateIpAddress,
                ["Location"] = Location,
                ["ResourceGroupName"] = ResourceGroupName,
                ["SecurityGroups"] = SecurityGroups
            };
        }
    }
}
