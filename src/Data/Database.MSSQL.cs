/*
 * Turns the current row of a SqlDataReader into the data layer's row objects for the partial
 * Database class. Each private reader looks up columns by name, unboxes them, relabels datetimes
 * as UTC and hands the values to a row constructor. Composite rows call smaller readers such as
 * getAccountRow, getListRows, getBadgeRow, getPageRow and getListRow with a column-name prefix, so
 * one result set can carry several embedded entities side by side. These methods keep no state and
 * only index the reader, so the caller must already have called Read and owns the reader's
 * lifetime. Two XML text columns, for list memberships and assignments, are parsed into lists.
 */
using Microsoft.CSharp;
using Pulse.Data;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Security;
using System.Xml;

namespace Pulse.Data
{
	public partial class Database : IDatabase
	{
		/// <summary>
		/// Reads a custom activity and its embedded author, lists and referenced account. The
		/// DestinationFeed columns are read without the prefix, while the activity's own columns
		/// use it. Concatenating a null prefix gives the bare name, so null reads "ActivityId". The
		/// prefix "X" reads "XActivityId". Unboxing casts such as (int) and (long) need the
		/// column's CLR type to match exactly, for example INT for int and BIGINT for long.
		/// Otherwise they throw InvalidCastException.
		/// </summary>
		private MessageQueryCustomActivityRow getMessageQueryCustomActivityRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			// The referenced account id becomes null on DBNull. The referenced account row comes
			// from getAccountRow with the prefix extended by "AccountRelatedActivityReferenced",
			// and it is null when neither its UserId nor SystemId column is set. SpecifyKind only
			// relabels the stored value as UTC and does not shift it, so 10:00 stays 10:00.
			return new MessageQueryCustomActivityRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader[columnNamePrefix + "ActivityId"], reader[columnNamePrefix + "Text"] as string, (Guid)reader[columnNamePrefix + "AccountId"], (reader[columnNamePrefix + "AccountRelatedActivityReferencedAccountId"] != DBNull.Value ? new Guid?((Guid)reader[columnNamePrefix + "AccountRelatedActivityReferencedAccountId"]) : null), reader[columnNamePrefix + "SourceId"] as string, DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "PostedUtc"], DateTimeKind.Utc), (long)reader[columnNamePrefix + "Sequence"], (int)reader[columnNamePrefix + "TotalLikes"], (int)reader[columnNamePrefix + "TotalComments"], (bool)reader[columnNamePrefix + "LikedByCurrentAccount"], (bool)reader[columnNamePrefix + "FollowedByCurrentAccount"], this.getAccountRow(reader, columnNamePrefix), this.getListRows(reader, columnNamePrefix), this.getAccountRow(reader, columnNamePrefix + "AccountRelatedActivityReferenced"), (bool)reader[columnNamePrefix + "ReadLater"]);
		}

		/// <summary>
		/// Reads a question activity. Unlike the custom activity, it also carries Html and
		/// TotalAnswers, and it has no referenced account.
		/// </summary>
		private MessageQueryActivityQuestionRow getMessageQueryQuestionRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			// The same ActivityId value is passed for both of the first two activity ids, where
			// the answer reader passes ReferencedActivityId in the second slot.
			return new MessageQueryActivityQuestionRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader[columnNamePrefix + "ActivityId"], (Guid)reader[columnNamePrefix + "ActivityId"], reader[columnNamePrefix + "Text"] as string, reader[columnNamePrefix + "Html"] as string, (Guid)reader[columnNamePrefix + "AccountId"], reader[columnNamePrefix + "SourceId"] as string, DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "PostedUtc"], DateTimeKind.Utc), (long)reader[columnNamePrefix + "Sequence"], (int)reader[columnNamePrefix + "TotalLikes"], (int)reader[columnNamePrefix + "TotalComments"], (int)reader[columnNamePrefix + "TotalAnswers"], (bool)reader[columnNamePrefix + "LikedByCurrentAccount"], (bool)reader[columnNamePrefix + "FollowedByCurrentAccount"], this.getAccountRow(reader, columnNamePrefix), this.getListRows(reader, columnNamePrefix), (bool)reader[columnNamePrefix + "ReadLater"]);
		}

		/// <summary>
		/// Reads an answer activity. ReferencedActivityId links it to the question it answers.
		/// </summary>
		private MessageQueryActivityAnswerRow getMessageQueryAnswerRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			// CurrentAccountVote is optional, and DBNull maps to 0, so "no vote" and a vote stored
			// as 0 look the same to callers. Unlike the question row, no ReadLater column is read.
			return new MessageQueryActivityAnswerRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader[columnNamePrefix + "ActivityId"], (Guid)reader[columnNamePrefix + "ReferencedActivityId"], reader[columnNamePrefix + "Text"] as string, reader[columnNamePrefix + "Html"] as string, (Guid)reader[columnNamePrefix + "AccountId"], reader[columnNamePrefix + "SourceId"] as string, DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "PostedUtc"], DateTimeKind.Utc), (long)reader[columnNamePrefix + "Sequence"], (int)reader[columnNamePrefix + "TotalLikes"], (int)reader[columnNamePrefix + "TotalComments"], (int)reader[columnNamePrefix + "TotalVotes"], (bool)reader[columnNamePrefix + "LikedByCurrentAccount"], (bool)reader[columnNamePrefix + "FollowedByCurrentAccount"], (reader[columnNamePrefix + "CurrentAccountVote"] != DBNull.Value ? (int)reader[columnNamePrefix + "CurrentAccountVote"] : 0), this.getAccountRow(reader, columnNamePrefix), this.getListRows(reader, columnNamePrefix));
		}

		/// <summary>
		/// Reads a comment activity. DestinationFeedId is read without the prefix, but the filter
		/// id and filter name are read with it, so a prefixed result set needs an unprefixed
		/// DestinationFeedId column.
		/// </summary>
		private MessageQueryActivityCommentRow getMessageQueryActivityCommentRow(SqlDataReader reader, string columnPrefix = null)
		{
			return new MessageQueryActivityCommentRow((Guid)reader["DestinationFeedId"], (Guid)reader[columnPrefix + "DestinationFeedFilterId"], reader[columnPrefix + "DestinationFeedFilterName"] as string, (Guid)reader[columnPrefix + "ActivityId"], (Guid)reader[columnPrefix + "ReferencedActivityId"], reader[columnPrefix + "Text"] as string, (Guid)reader[columnPrefix + "AccountId"], reader[columnPrefix + "SourceId"] as string, DateTime.SpecifyKind((DateTime)reader[columnPrefix + "PostedUtc"], DateTimeKind.Utc), (long)reader[columnPrefix + "Sequence"], this.getAccountRow(reader, columnPrefix));
		}

		/// <summary>
		/// Reads a history activity, with every column taken under the same prefix.
		/// ReferencedAccountId is optional, and SubType is cast straight to NotificationType, so
		/// the column must hold the enum's underlying integer type.
		/// </summary>
		private MessageQueryActivityHistoryRow getMessageQueryActivityHistoryRow(SqlDataReader reader, string columnPrefix = null)
		{
			return new MessageQueryActivityHistoryRow((Guid)reader[columnPrefix + "DestinationFeedId"], (Guid)reader[columnPrefix + "DestinationFeedFilterId"], reader[columnPrefix + "DestinationFeedFilterName"] as string, (Guid)reader[columnPrefix + "ActivityId"], (Guid)reader[columnPrefix + "ReferencedActivityId"], (reader[columnPrefix + "ReferencedAccountId"] != (object)DBNull.Value ? (Guid?)((Guid)reader[columnPrefix + "ReferencedAccountId"]) : null), reader[columnPrefix + "Text"] as string, (NotificationType)reader[columnPrefix + "SubType"], (Guid)reader[columnPrefix + "AccountId"], reader[columnPrefix + "SourceId"] as string, DateTime.SpecifyKind((DateTime)reader[columnPrefix + "PostedUtc"], DateTimeKind.Utc), (long)reader[columnPrefix + "Sequence"], this.getAccountRow(reader, columnPrefix));
		}

		/// <summary>
		/// Reads a like activity. It has no text, and only the liking account is embedded.
		/// </summary>
		private MessageQueryActivityLikeRow getMessageQueryActivityLikeRow(SqlDataReader reader, string columnPrefix = null)
		{
			return new MessageQueryActivityLikeRow((Guid)reader[columnPrefix + "DestinationFeedId"], (Guid)reader[columnPrefix + "DestinationFeedFilterId"], reader[columnPrefix + "DestinationFeedFilterName"] as string, (Guid)reader[columnPrefix + "ActivityId"], (Guid)reader[columnPrefix + "ReferencedActivityId"], (Guid)reader[columnPrefix + "AccountId"], reader[columnPrefix + "SourceId"] as string, DateTime.SpecifyKind((DateTime)reader[columnPrefix + "PostedUtc"], DateTimeKind.Utc), (long)reader[columnPrefix + "Sequence"], this.getAccountRow(reader, columnPrefix));
		}

		/// <summary>
		/// Reads an activity about another account and takes no prefix. The actor comes from the
		/// bare columns, and the referenced account comes from columns prefixed
		/// "AccountRelatedActivityReferenced", so "AccountRelatedActivityReferencedUserId" decides
		/// whether it is a user. The referenced feed filter id is optional.
		/// </summary>
		private MessageQueryAccountRelatedActivityRow getMessageQueryAccountRelatedActivityRow(SqlDataReader reader)
		{
			return new MessageQueryAccountRelatedActivityRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader["ActivityId"], (Guid)reader["AccountRelatedActivityReferencedAccountId"], (reader["AccountRelatedActivityReferencedFeedFilterId"] != DBNull.Value ? (Guid?)((Guid)reader["AccountRelatedActivityReferencedFeedFilterId"]) : null), reader["AccountRelatedActivityReferencedFeedFilterName"] as string, (int)reader["SubType"], (Guid)reader["AccountId"], reader["SourceId"] as string, DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc), (long)reader["Sequence"], this.getAccountRow(reader, null), this.getAccountRow(reader, "AccountRelatedActivityReferenced"));
		}

		/// <summary>
		/// Reads a badge-related activity. getBadgeRow is given the prefix
		/// "BadgeRelatedActivityReferencedBadge", so it reads
		/// "BadgeRelatedActivityReferencedBadgeId", "...BadgeName" and "...BadgeDescription".
		/// </summary>
		private MessageQueryBadgeRelatedActivityRow getMessageQueryBadgeRelatedActivityRow(SqlDataReader reader)
		{
			return new MessageQueryBadgeRelatedActivityRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader["ActivityId"], (Guid)reader["BadgeRelatedActivityReferencedBadgeId"], (int)reader["SubType"], (Guid)reader["AccountId"], reader["SourceId"] as string, DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc), (long)reader["Sequence"], this.getAccountRow(reader, null), this.getBadgeRow(reader, "BadgeRelatedActivityReferencedBadge"));
		}

		/// <summary>
		/// Reads a page-related activity. With the prefix "PageRelatedActivityReferencedPage",
		/// getPageRow first checks for "PageRelatedActivityReferencedPagePageId". When that column
		/// is absent, it falls back to "PageRelatedActivityReferencedPageId".
		/// </summary>
		private MessageQueryPageRelatedActivityRow getMessageQueryPageRelatedActivityRow(SqlDataReader reader)
		{
			return new MessageQueryPageRelatedActivityRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader["ActivityId"], (Guid)reader["PageRelatedActivityReferencedPageId"], (int)reader["SubType"], (Guid)reader["AccountId"], reader["SourceId"] as string, DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc), (long)reader["Sequence"], this.getAccountRow(reader, null), this.getPageRow(reader, "PageRelatedActivityReferencedPage"));
		}

		/// <summary>
		/// Reads a list-related activity. The prefix "ListRelatedActivityReferenced" makes
		/// getListRow read "ListRelatedActivityReferencedListFeedId", "...ListId", "...ListName"
		/// and "...ListDescription".
		/// </summary>
		private MessageQueryListRelatedActivityRow getMessageQueryListRelatedActivityRow(SqlDataReader reader)
		{
			return new MessageQueryListRelatedActivityRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader["ActivityId"], (Guid)reader["ListRelatedActivityReferencedListId"], (int)reader["SubType"], (Guid)reader["AccountId"], reader["SourceId"] as string, DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc), (long)reader["Sequence"], this.getAccountRow(reader, null), this.getListRow(reader, "ListRelatedActivityReferenced"));
		}

		/// <summary>
		/// Reads a question summary from unprefixed columns. It passes no SourceId, current-account
		/// flags or ReadLater, so result sets for summaries can omit those columns.
		/// </summary>
		private QuestionActivitySummaryRow getQuestionActivitySummaryRow(SqlDataReader reader)
		{
			return new QuestionActivitySummaryRow((Guid)reader["DestinationFeedId"], (Guid)reader["DestinationFeedFilterId"], reader["DestinationFeedFilterName"] as string, (Guid)reader["ActivityId"], (Guid)reader["ActivityId"], reader["Text"] as string, reader["Html"] as string, (Guid)reader["AccountId"], DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc), (long)reader["Sequence"], (int)reader["TotalLikes"], (int)reader["TotalComments"], (int)reader["TotalAnswers"], this.getAccountRow(reader), this.getListRows(reader));
		}

		/// <summary>
		/// Picks the account's concrete type from which id column is set, and returns a UserRow, a
		/// SystemRow or null as object. UserId is tested first, so a row with both ids set becomes
		/// a UserRow. A row with neither set gives null, and callers must allow for that.
		/// </summary>
		private object getAccountRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			bool flag = reader[columnNamePrefix + "UserId"] != DBNull.Value;
			object result;
			if (flag)
			{
				result = this.getUserRow(reader, columnNamePrefix);
			}
			else
			{
				bool flag2 = reader[columnNamePrefix + "SystemId"] != DBNull.Value;
				if (flag2)
				{
					result = this.getSystemRow(reader, columnNamePrefix);
				}
				else
				{
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Works like getAccountRow for report result sets. Those use unprefixed, shorter user
		/// column names, so the user branch goes to getReportUserRow. The system branch reuses
		/// getSystemRow with no prefix.
		/// </summary>
		private object getReportAccountRow(SqlDataReader reader)
		{
			bool flag = reader["UserId"] != DBNull.Value;
			object result;
			if (flag)
			{
				result = this.getReportUserRow(reader);
			}
			else
			{
				bool flag2 = reader["SystemId"] != DBNull.Value;
				if (flag2)
				{
					result = this.getSystemRow(reader, null);
				}
				else
				{
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a user from columns such as "UserFirstName" under the prefix. Optional text
		/// columns become null on DBNull through "as string". The GUIDs and AccountCreatedUtc must
		/// be present or the cast throws.
		/// </summary>
		private UserRow getUserRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			// The impersonation flag has three states. It is null when the column is absent from
			// the result set, false when present but DBNull, and otherwise the stored value.
			bool? allowImpersonation = null;
			bool flag = reader.HasColumn(columnNamePrefix + "UserAllowImpersonation");
			if (flag)
			{
				object obj = reader[columnNamePrefix + "UserAllowImpersonation"];
				allowImpersonation = new bool?(obj != DBNull.Value && (bool)obj);
			}
			// Disabled is false when the column is absent. When the column is present it is
			// unboxed directly, so it must not be DBNull.
			return new UserRow((Guid)reader[columnNamePrefix + "AccountFeedId"], (Guid)reader[columnNamePrefix + "UserId"], (Guid)reader[columnNamePrefix + "AccountId"], reader[columnNamePrefix + "UserFirstName"] as string, reader[columnNamePrefix + "UserLastName"] as string, reader[columnNamePrefix + "UserTitle"] as string, reader[columnNamePrefix + "UserPhone"] as string, reader[columnNamePrefix + "UserCell"] as string, reader[columnNamePrefix + "UserLocation"] as string, reader[columnNamePrefix + "UserEmailAddress"] as string, reader[columnNamePrefix + "UserDepartment"] as string, reader.HasColumn(columnNamePrefix + "Disabled") && (bool)reader[columnNamePrefix + "Disabled"], DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "AccountCreatedUtc"], DateTimeKind.Utc), reader[columnNamePrefix + "UserDefaultLanguage"] as string, allowImpersonation);
		}

		/// <summary>
		/// Reads a CDN configuration. Name and Config use ToString, so a DBNull value becomes an
		/// empty string rather than null, unlike the "as string" reads elsewhere in this class. The
		/// three bool columns must be non-null.
		/// </summary>
		private object getCdnRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			return new CdnRow((Guid)reader[columnNamePrefix + "Id"], reader[columnNamePrefix + "Name"].ToString(), reader[columnNamePrefix + "Config"].ToString(), (Guid)reader[columnNamePrefix + "CreatedBy"], DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "PostedUtc"], DateTimeKind.Utc), (bool)reader[columnNamePrefix + "Disabled"], (bool)reader[columnNamePrefix + "ForVideo"], (bool)reader[columnNamePrefix + "ForDocument"]);
		}

		/// <summary>
		/// Mirrors getUserRow for report result sets. The column names drop the "User" prefix, for
		/// example "FirstName" instead of "UserFirstName". Any change to the UserRow constructor
		/// has to be made in both places.
		/// </summary>
		private UserRow getReportUserRow(SqlDataReader reader)
		{
			bool? allowImpersonation = null;
			bool flag = reader.HasColumn("UserAllowImpersonation");
			if (flag)
			{
				object obj = reader["UserAllowImpersonation"];
				allowImpersonation = new bool?(obj != DBNull.Value && (bool)obj);
			}
			return new UserRow((Guid)reader["AccountFeedId"], (Guid)reader["UserId"], (Guid)reader["AccountId"], reader["FirstName"] as string, reader["LastName"] as string, reader["Title"] as string, reader["Phone"] as string, reader["Cell"] as string, reader["Location"] as string, reader["EmailAddress"] as string, reader["Department"] as string, reader.HasColumn("Disabled") && (bool)reader["Disabled"], DateTime.SpecifyKind((DateTime)reader["AccountCreatedUtc"], DateTimeKind.Utc), reader["DefaultLanguage"] as string, allowImpersonation);
		}

		/// <summary>
		/// Builds a system account under the prefix. RequireSigning must be present, while Disabled
		/// is optional and defaults to false when absent.
		/// </summary>
		private SystemRow getSystemRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			return new SystemRow((Guid)reader[columnNamePrefix + "AccountFeedId"], (Guid)reader[columnNamePrefix + "SystemId"], (Guid)reader[columnNamePrefix + "AccountId"], reader[columnNamePrefix + "SystemName"] as string, reader[columnNamePrefix + "SystemDescription"] as string, DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "AccountCreatedUtc"], DateTimeKind.Utc), (bool)reader[columnNamePrefix + "RequireSigning"], (reader.HasColumn(columnNamePrefix + "Disabled") && (bool)reader[columnNamePrefix + "Disabled"]));
		}

		/// <summary>
		/// Parses list memberships from an XML text column. Each /LAM/L element's ListFeedId,
		/// ListId and ListName attributes become a ListRow with no description. A null or DBNull
		/// column yields an empty list, not null.
		/// </summary>
		private List<ListRow> getListRows(SqlDataReader reader, string columnNamePrefix = null)
		{
			List<ListRow> list = new List<ListRow>();
			string text = reader[columnNamePrefix + "ListMembership"] as string;
			bool flag = text != null;
			if (flag)
			{
				XmlDocument xmlDocument = new XmlDocument();
				// With no resolver, LoadXml does not fetch external DTDs or entities that the
				// stored text might reference.
				xmlDocument.XmlResolver = null;
				xmlDocument.LoadXml(text);
				foreach (XmlNode xmlNode in xmlDocument.SelectNodes("/LAM/L"))
				{
					list.Add(new ListRow(new Guid(xmlNode.Attributes["ListFeedId"].Value), new Guid(xmlNode.Attributes["ListId"].Value), xmlNode.Attributes["ListName"].Value, null));
				}
			}
			// The lists are returned ordered by name with string.CompareTo, which is
			// culture-sensitive. For example, "Sales" and "Admin" come back as "Admin", "Sales".
			// Document order is not preserved.
			list.Sort((ListRow x1, ListRow x2) => x1.Name.CompareTo(x2.Name));
			return list;
		}

		/// <summary>
		/// Parses assignments from the XML text column "ActivityAssignments", one entry per
		/// /ActivityAssignments/ActivityAssignment element. A null column gives an empty list, kept
		/// in document order.
		/// </summary>
		private List<ActivityAssignmentRow> getActivityAssignmentRows(SqlDataReader reader, string columnNamePrefix = null)
		{
			List<ActivityAssignmentRow> list = new List<ActivityAssignmentRow>();
			string text = reader[columnNamePrefix + "ActivityAssignments"] as string;
			bool flag = text != null;
			if (flag)
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.XmlResolver = null;
				xmlDocument.LoadXml(text);
				foreach (XmlNode xmlNode in xmlDocument.SelectNodes("/ActivityAssignments/ActivityAssignment"))
				{
					// The activity id comes from the reader row, not from the XML, and is parsed
					// back from its string form. The timestamps are parsed with Convert.ToDateTime
					// and only relabelled as UTC. A missing AcceptedUtc or Accepted attribute
					// gives null. An Accepted value of "1" gives true, and any other value, such
					// as "0" or "true", gives false.
					list.Add(new ActivityAssignmentRow(new Guid(xmlNode.Attributes["ActivityAssignmentId"].Value), new Guid(reader[columnNamePrefix + "ActivityId"].ToString()), new Guid(xmlNode.Attributes["AccountId"].Value), new Guid(xmlNode.Attributes["AssignedBy"].Value), DateTime.SpecifyKind(Convert.ToDateTime(xmlNode.Attributes["AssignedUtc"].Value), DateTimeKind.Utc), (xmlNode.Attributes["AcceptedUtc"] != null) ? new DateTime?(DateTime.SpecifyKind(Convert.ToDateTime(xmlNode.Attributes["AcceptedUtc"].Value), DateTimeKind.Utc)) : null, (xmlNode.Attributes["Accepted"] != null) ? new bool?(xmlNode.Attributes["Accepted"].Value == "1") : null));
				}
			}
			return list;
		}

		/// <summary>
		/// Reads the id, name and description under the prefix. The name and description may be
		/// DBNull.
		/// </summary>
		private BadgeRow getBadgeRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			return new BadgeRow((Guid)reader[columnNamePrefix + "Id"], reader[columnNamePrefix + "Name"] as string, reader[columnNamePrefix + "Description"] as string);
		}

		private PageRow getPageRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			// Uses a PageId column if the result set has one, otherwise Id, so this reader works
			// both for page tables and for queries that alias the key. IsBrowsable and
			// ExternalAccessLevel must be non-null.
			return new PageRow((Guid)reader[columnNamePrefix + "FeedId"], reader.HasColumn(columnNamePrefix + "PageId") ? ((Guid)reader[columnNamePrefix + "PageId"]) : ((Guid)reader[columnNamePrefix + "Id"]), reader[columnNamePrefix + "Name"] as string, reader[columnNamePrefix + "Description"] as string, DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "CreatedUtc"], DateTimeKind.Utc), (bool)reader[columnNamePrefix + "IsBrowsable"], (int)reader[columnNamePrefix + "ExternalAccessLevel"], reader[columnNamePrefix + "EmailAddress"] as string);
		}

		private PageQueryRow getPageQueryRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			// Repeats getPageRow's column mapping inline and adds Followers and Updates counts.
			// Any mapping change in getPageRow must be copied here.
			return new PageQueryRow(new PageRow((Guid)reader[columnNamePrefix + "FeedId"], reader.HasColumn(columnNamePrefix + "PageId") ? ((Guid)reader[columnNamePrefix + "PageId"]) : ((Guid)reader[columnNamePrefix + "Id"]), reader[columnNamePrefix + "Name"] as string, reader[columnNamePrefix + "Description"] as string, DateTime.SpecifyKind((DateTime)reader[columnNamePrefix + "CreatedUtc"], DateTimeKind.Utc), (bool)reader[columnNamePrefix + "IsBrowsable"], (int)reader[columnNamePrefix + "ExternalAccessLevel"], reader[columnNamePrefix + "EmailAddress"] as string), (int)reader[columnNamePrefix + "Followers"], (int)reader[columnNamePrefix + "Updates"]);
		}

		private ListRow getListRow(SqlDataReader reader, string columnNamePrefix = null)
		{
			// ListName is cast with (string), so a DBNull name throws InvalidCastException. A
			// DBNull description becomes null.
			return new ListRow((Guid)reader[columnNamePrefix + "ListFeedId"], (Guid)reader[columnNamePrefix + "ListId"], (string)reader[columnNamePrefix + "ListName"], reader[columnNamePrefix + "ListDescription"] as string);
		}

		private ListExpertiseRow getListExpertiseRow(SqlDataReader reader)
		{
			// Reads a list's expertise entry for an account, with its vote count and rank, from
			// unprefixed columns.
			return new ListExpertiseRow((Guid)reader["ListId"], (Guid)reader["ListFeedId"], (string)reader["ListName"], reader["ListDescription"] as string, (Guid)reader["AccountId"], (int)reader["Votes"], (int)reader["Rank"]);
		}

		private SystemFollowingRow getSystemFollowingRow(SqlDataReader reader)
		{
			// The followed account comes from getAccountRow, so it can be a user, a system or
			// null. The feed filter columns are read under the "FeedFilter" naming, plus
			// DomainSecurityId.
			return new SystemFollowingRow(this.getAccountRow(reader, null), new FeedFilterRow((Guid)reader["FeedFilterId"], (Guid)reader["FeedFilterFeedId"], reader["FeedFilterName"] as string, reader["FeedFilterDescription"] as string, (bool)reader["FeedFilterIsPrimary"], (Guid)reader["DomainSecurityId"], 0));
		}

		private InviteRow getInviteRow(SqlDataReader reader)
		{
			// Reads an invite. EmailAddress and Key are cast with (string), so they must be
			// present.
			Guid id = (Guid)reader["Id"];
			string emailAddress = (string)reader["EmailAddress"];
			DateTime createdUtc = DateTime.SpecifyKind((DateTime)reader["CreatedUtc"], DateTimeKind.Utc);
			DateTime? acceptedUtc;
			// AcceptedUtc is read only when Accepted is true. Otherwise the value is null whatever
			// the column holds. Unlike CreatedUtc, it is not relabelled as UTC.
			if (!(bool)reader["Accepted"])
			{
				acceptedUtc = null;
			}
			else
			{
				acceptedUtc = (DateTime?)reader["AcceptedUtc"];
			}
			return new InviteRow(id, emailAddress, createdUtc, acceptedUtc, (bool)reader["Accepted"], (Guid)reader["CreatedByAccountId"], (Guid)reader["AccountId"], (string)reader["Key"]);
		}

		/// <summary>
		/// Reads an activity invite under the same acceptance rule as getInviteRow. AcceptedUtc is
		/// null unless Accepted is true.
		/// </summary>
		private ActivityInviteRow getActivityInviteRow(SqlDataReader reader)
		{
			Guid id = (Guid)reader["Id"];
			Guid accountId = (Guid)reader["AccountId"];
			Guid activityId = (Guid)reader["ActivityId"];
			Guid createdByAccountId = (Guid)reader["CreatedByAccountId"];
			DateTime createdUtc = DateTime.SpecifyKind((DateTime)reader["CreatedUtc"], DateTimeKind.Utc);
			bool accepted = (bool)reader["Accepted"];
			DateTime? acceptedUtc;
			if (!(bool)reader["Accepted"])
			{
				acceptedUtc = null;
			}
			else
			{
				acceptedUtc = (DateTime?)reader["AcceptedUtc"];
			}
			return new ActivityInviteRow(id, accountId, activityId, createdByAccountId, createdUtc, accepted, acceptedUtc);
		}

		/// <summary>
		/// Reads a page invite under the same acceptance rule, keyed by PageId instead of
		/// ActivityId.
		/// </summary>
		private PageInviteRow getPageInviteRow(SqlDataReader reader)
		{
			Guid id = (Guid)reader["Id"];
			Guid accountId = (Guid)reader["AccountId"];
			Guid pageId = (Guid)reader["PageId"];
			Guid createdByAccountId = (Guid)reader["CreatedByAccountId"];
			DateTime createdUtc = DateTime.SpecifyKind((DateTime)reader["CreatedUtc"], DateTimeKind.Utc);
			bool accepted = (bool)reader["Accepted"];
			DateTime? acceptedUtc;
			if (!(bool)reader["Accepted"])
			{
				acceptedUtc = null;
			}
			else
			{
				acceptedUtc = (DateTime?)reader["AcceptedUtc"];
			}
			return new PageInviteRow(id, accountId, pageId, createdByAccountId, createdUtc, accepted, acceptedUtc);
		}

		/// <summary>
		/// Reads one timeline bucket: an integer day, its year and a total. All three must be INT
		/// columns.
		/// </summary>
		private TimelineDayRow getTimelineDayRow(SqlDataReader reader)
		{
			return new TimelineDayRow((int)reader["Day"], (int)reader["Year"], (int)reader["Total"]);
		}

		private AccountMentionRow getAccountMentionRow(SqlDataReader reader)
		{
			return new AccountMentionRow((Guid)reader["Id"], (Guid)reader["AccountId"], (Guid)reader["ActivityId"]);
		}

		/// <summary>
		/// Reads a parent-to-child account relationship. RelationshipType is kept as a raw int.
		/// </summary>
		private RelationshipRow getRelationshipRow(SqlDataReader reader)
		{
			return new RelationshipRow((Guid)reader["Id"], (Guid)reader["ParentAccountId"], (Guid)reader["ChildAccountId"], (int)reader["RelationshipType"]);
		}

		/// <summary>
		/// Word1 is required and Word2 to Word10 are optional. A phrase of three words fills Word1
		/// to Word3 and passes null for the other seven slots.
		/// </summary>
		private SearchFeedFilterRow getSearchFeedFilterRow(SqlDataReader reader)
		{
			return new SearchFeedFilterRow((Guid)reader["Id"], (Guid)reader["FeedFilterId"], reader["Phrase"] as string, (Guid)reader["Word1"], (reader["Word2"] != DBNull.Value) ? new Guid?((Guid)reader["Word2"]) : null, (reader["Word3"] != DBNull.Value) ? new Guid?((Guid)reader["Word3"]) : null, (reader["Word4"] != DBNull.Value) ? new Guid?((Guid)reader["Word4"]) : null, (reader["Word5"] != DBNull.Value) ? new Guid?((Guid)reader["Word5"]) : null, (reader["Word6"] != DBNull.Value) ? new Guid?((Guid)reader["Word6"]) : null, (reader["Word7"] != DBNull.Value) ? new Guid?((Guid)reader["Word7"]) : null, (reader["Word8"] != DBNull.Value) ? new Guid?((Guid)reader["Word8"]) : null, (reader["Word9"] != DBNull.Value) ? new Guid?((Guid)reader["Word9"]) : null, (reader["Word10"] != DBNull.Value) ? new Guid?((Guid)reader["Word10"]) : null);
		}

		private FeedFilterSourceRow getFeedFilterSourceRow(SqlDataReader reader)
		{
			return new FeedFilterSourceRow((Guid)reader["Id"], (Guid)reader["FeedFilterId"], reader["SourceType"] as string, reader["Configuration"] as string, reader["SourceState"] as string);
		}

		/// <summary>
		/// The Version column must be INT for the unboxing cast, and ModifiedUtc is relabelled as
		/// UTC.
		/// </summary>
		private SettingRow getSettingRow(SqlDataReader reader)
		{
			return new SettingRow((Guid)reader["Id"], reader["Value"] as string, DateTime.SpecifyKind((DateTime)reader["ModifiedUtc"], DateTimeKind.Utc), (int)reader["Version"]);
		}

		/// <summary>
		/// Updates is read as long here, but the page reader reads it as int. Each query must
		/// return the matching SQL type, BIGINT here and INT there, or the unboxing throws.
		/// </summary>
		private AccountFollowerStatsRow getAccountFollowerStatsRow(SqlDataReader reader)
		{
			return new AccountFollowerStatsRow((long)reader["Updates"], (int)reader["FollowerUsers"], (int)reader["FollowerLists"], (int)reader["FollowingUsers"], (int)reader["FollowingSystems"], (int)reader["FollowingPages"], (int)reader["FollowingPhrases"], (int)reader["FollowingLists"]);
		}

		/// <summary>
		/// Reads page stats from three INT columns: updates, follower users and follower lists.
		/// </summary>
		private PageFollowerStatsRow getPageFollowerStatsRow(SqlDataReader reader)
		{
			return new PageFollowerStatsRow((int)reader["Updates"], (int)reader["FollowerUsers"], (int)reader["FollowerLists"]);
		}

	}
}
