/*
 * Represents a badge whose name and description come from localized resources when its id is one
 * of seven known ids, and from the stored row otherwise. GetBadgeType maps an id to the type
 * segment used in resource keys and throws NotFoundPulseException for any other id. Both
 * CreateFrom and the constructor treat that exception as the signal to fall back.
 */
using System;
using System.ComponentModel;
using Pulse.Data;

using PublicResourceStrings = Pulse.PublicResourceStrings;

//-----------------------------------------------------------------------------
namespace Pulse
{ 

public class Badge
{
	public Guid Id { get; set; }
	public string Name { get; set; }
	/// <summary>
	/// The stored row name, kept even when Name has been replaced by a resource string.
	/// </summary>
	public string OriginalName { get; set; }
	public String Description { get; set; }

    // Variables for Localization
    public String Name_LocalizationId { get; set; }
    public String Description_LocalizationId { get; set; }

	public Badge(Guid id, string name, string originalName, string description)
	{
		var badgeType = "";
		try
		{
			// Throws for ids outside the known set; catching it lets construction continue with
			// the given values.
			badgeType = GetBadgeType(id);
		}
		catch (NotFoundPulseException)
		{
			// Not a resources-stored badge; the locally-stored values are used as given
		}
        Id = id;
        Name = name;
        Description = description;
		OriginalName = originalName;

		// Follows the same key pattern CreateFrom reads; for example, Badges.PostCount gives
		// "Badge_PostCount_Name".
		Name_LocalizationId = "Badge_" + badgeType + "_Name";
        Description_LocalizationId = "Badge_" + badgeType + "_Description";
	}
		
    private static string GetBadgeType(Guid id)
	{
		var badgeType = "";
		
		// These strings become part of resource keys and must match resource names exactly. Note
		// that CommentedCount maps to "CommentCount", not to its own name.
		if (id.Equals(Badges.CommentedCount))
			badgeType = "CommentCount";
		else if (id.Equals(Badges.FirstFollowCount))
			badgeType = "FirstFollowCount";
		else if (id.Equals(Badges.FollowedCount))
			badgeType = "FollowedCount";
		else if(id.Equals(Badges.FollowsCount))
			badgeType = "FollowsCount";
		else if(id.Equals(Badges.LikedCount))
			badgeType = "LikedCount";
		else if(id.Equals(Badges.PostCount))
			badgeType = "PostCount";
		else if(id.Equals(Badges.VotedCount))
			badgeType = "VotedCount";
        else
            throw new NotFoundPulseException("Badge type not found");
		
		return badgeType;
	}

    public static Badge CreateFrom(BadgeRow row)
    {
        String name = "";
        String description = "";

        try
        {
            // Known badge: name and description are looked up from resources, with null passed as
            // the second argument to GetString.
            var badgeType = GetBadgeType(row.Id);
            name = PublicResourceStrings.GetString("Badge_" + badgeType + "_Name", null);
            description = PublicResourceStrings.GetString("Badge_" + badgeType + "_Description", null);
        }
        catch (NotFoundPulseException)
        {
            // If we can't find the badge, this may not be a resources-stored badge, and the locally-stored value is used instead
            name = row.Name;
            // Unknown badge: the row's own description is used.
            description = row.Description;
        }
        
        // OriginalName is always the row's name, whichever branch ran.
        return new Badge(row.Id, name, row.Name, description);
    }

}
}
