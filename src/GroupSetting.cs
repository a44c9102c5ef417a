/*
 * Domain counterpart of GroupSettingRow, holding a group's setting id, its group id and an
 * optional host site URL.
 */
using System;

namespace Pulse
{
    public class GroupSetting
    {
    	public Guid Id { get; set; }
    	public Guid GroupId { get; set; }
        public string HostSiteUrl { get; set; }

        public GroupSetting(Guid id, Guid groupId, string hostSiteUrl = null)
        {
            Id = id;
            GroupId = groupId;
            HostSiteUrl = hostSiteUrl;
        }

    }
}
