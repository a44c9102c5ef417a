/*
 * Carries one group's stored setting, linking a setting id and a group id with an optional host
 * site URL that defaults to null.
 */
using System;

namespace Pulse.Data
{
    public class GroupSettingRow
    {
        public Guid Id { get; set; }
        public Guid GroupId { get; set; }
        public string HostSiteUrl { get; set; }

        public GroupSettingRow(Guid id, Guid groupId, string hostSiteUrl = null)
        {
            Id = id;
            GroupId = groupId;
            HostSiteUrl = hostSiteUrl;
        }

    }
}
