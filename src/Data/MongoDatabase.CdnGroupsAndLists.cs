/*
 * Reads and updates a MongoDB store that backs the IDatabase interface, covering file versions,
 * CDN upload bookkeeping, groups and lists. File versions are looked up in the Files collection,
 * and their bytes are read from GridFS. Activities point at a file or video root id, which is used
 * to find versions that still have no cdnId and to queue upload tasks in the scheduling database.
 * Group and list queries read the Groups, Lists, Pages and account and feed documents through
 * row-building helpers that live in the other parts of this partial class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.GridFS;
using Nordetra.Data;
using Nordetra.Scheduling.Data;

namespace Pulse.Data
{
	public partial class MongoDatabase : IDatabase
	{

		/// <summary>
		/// Takes the highest-numbered version with this fileDataId and returns the bytes from
		/// rangeStart up to but not including rangeEnd. For example, a 100-byte file read with
		/// range 90..150 has its end clipped to 100 and returns 10 bytes. Returns null when no
		/// version matches.
		/// </summary>
		public FileVersionRow GetFileVersionPart( Guid fileId, long rangeStart, long rangeEnd)
		{
			// Find the version
			var fileDoc = Files.Find(Query.EQ("fileDataId", fileId))
				.SetSortOrder(SortBy.Descending("version"))
				.FirstOrDefault();

			// Find the chunk and return it.
			if (fileDoc != null)
			{
				var gridFsFile = GridFS.FindOneById(fileDoc["gridFSId"].AsObjectId);

				var fileLength = gridFsFile.Length;
				// A rangeStart equal to the file length is allowed and yields an empty buffer.
				if (rangeStart < 0 || rangeStart > fileLength)
					throw new ArgumentOutOfRangeException("rangeStart");
				if (rangeEnd < rangeStart)
					throw new ArgumentOutOfRangeException("rangeEnd");
				if (rangeEnd > fileLength)
					rangeEnd = fileLength;

				var b = new byte[rangeEnd - rangeStart];

				// Seeking to rangeStart before the read means the buffer starts at the requested
				// offset rather than at the beginning of the file.
				using (var fs = new MongoGridFSStream(gridFsFile, FileMode.Open, FileAccess.Read))
				{
					fs.Position = rangeStart;
					fs.Read(b, 0, b.Length);
				}

				return getFileVersionPartRow(fileDoc, b);
			}

			return null;
		}

		/// <summary>
		/// The activity's fileId is used in preference to its videoId. An activity with neither
		/// gets an empty list.
		/// </summary>
		public List<FileVersionRow> ListFileVersionsToUploadToCdn(Guid activityId)
		{
			var activityDoc = getSingleActivityDoc(activityId);

			Guid fileRootId;
			if (activityDoc.ContainsNotNull("fileId"))
			{
				fileRootId = activityDoc["fileId"].AsGuid;
			}
			else if (activityDoc.ContainsNotNull("videoId"))
			{
				fileRootId = activityDoc["videoId"].AsGuid;
			}
			else
			{
				return new List<FileVersionRow>();
			}

			// In MongoDB, equality with null also matches documents that lack the cdnId field, so
			// versions that were never uploaded are included.
			var cursor = Files.Find(Query.And(Query.EQ("fileId", fileRootId), Query.EQ("cdnId", BsonNull.Value)));

			return cursor.Select(x => new FileVersionRow(x["fileDataId"].AsGuid, x["contentType"].AsString, x["filename"].AsString)).ToList();
		}

		public void UpdateFileDataCdnInfo(Guid fileVersionId, Guid cdnId, string cdnContentKey)
		{
			// Without the Multi flag, this updates at most one document. SafeMode.True makes the
			// server report DocumentsAffected, which the not-found check depends on.
			var result = Files.Update(Query.EQ("fileDataId", fileVersionId), Update.Set("cdnId", cdnId).Set("cdnContentKey", cdnContentKey), SafeMode.True);
			if (result.DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		public FileVersionRow GetFileCdnInfo(Guid fileId, int? version = null)
		{
			// With no version given, every version of the file matches, and the descending sort
			// makes the latest one come first.
			var cursor = version.HasValue != true ? 
				Files.Find(Query.EQ("fileId", fileId)) :
				Files.Find(Query.And(Query.EQ("fileId", fileId), Query.EQ("version", version.Value)));

			cursor.SetSortOrder(SortBy.Descending("version"));

			// First throws when no version matches, instead of returning null.
			return getFileVersionCdnInfoRow(cursor.First());
		}

		public void ScheduleCdnUploadForExistingFiles(string type)
		{
			string fileIdProperty = null;
			// The type is matched case-insensitively here, but the per-type checks in the loop
			// below compare it exactly.
			switch (type.ToLowerInvariant())
			{
				case "video":
					fileIdProperty = "videoId";
					break;
				case "file":
					fileIdProperty = "fileId";
					break;
				default:
					throw new NotSupportedException(string.Format("Unknown file type '{0}'", type));
			}

			var activities = Activities
				.Find(Query.NE(fileIdProperty, BsonNull.Value))
				.SetFields(Fields.Include("activityId", fileIdProperty))
				.Distinct();

			// Existing upload tasks are loaded once. Each task created in the loop is added to
			// this list so that later iterations see it.
			var tasks = _schedulingDatabase.GetTasksByType((int)PulseTaskType.UploadDataToCdn);

			foreach (var activityDoc in activities)
			{
				if (type == "video")
				{
					// For videos, an activity is queued only when version 0 is Ready and has no
					// cdnId.
					if (Files.Count(Query.And(Query.EQ("fileId", activityDoc[fileIdProperty].AsGuid), Query.EQ("version", 0), Query.EQ("processingStatus", FileProcessingStatusType.Ready), Query.EQ("cdnId", BsonNull.Value))) == 0)
					{
						continue;
					}
				}
				else if (type == "file")
				{
					// For files, any Ready version without a cdnId is enough to queue the
					// activity.
					if (Files.Count(Query.And(Query.EQ(fileIdProperty, activityDoc[fileIdProperty].AsGuid), Query.EQ("processingStatus", FileProcessingStatusType.Ready), Query.EQ("cdnId", BsonNull.Value))) == 0)
					{
						continue;
					}
				}

				// Skips activities that already have an upload task, so running this repeatedly
				// does not create duplicates.
				if (tasks.Any(x => x.ExtensionIds["activityId"] == activityDoc["activityId"].AsGuid))
					continue;


				// The task type must match the type passed to GetTasksByType above, or the duplicate
				// check will not see the tasks created here.
				var task = new Task(Guid.NewGuid(), true, "Upload Data to CDN", (int)PulseTaskType.UploadDataToCdn, DateTime.UtcNow, DateTime.UtcNow, TimeSpan.Zero, true,
					new System.Collections.Generic.Dictionary<string, Guid> { { "activityId", activityDoc["activityId"].AsGuid } });

				_schedulingDatabase.CreateScheduledTask(task);
				tasks.Add(task);
			}
		}

		/// <summary>
		/// Marks every not-yet-deleted version of the file as deleted. A file whose versions are
		/// all already deleted throws ItemNotFoundException, just like a file that does not exist.
		/// </summary>
		public void DeleteFile(Guid fileId)
		{
			// Do a soft-delete.
			var result = Files.Update(Query.And(Query.EQ("fileId", fileId), Query.EQ("deleted", false)), Update.Set("deleted", true), UpdateFlags.Multi, SafeMode.True);
			if (result.DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		public List<GroupLinkRow> ListGroupLinksForGroup(Guid groupId)
		{
			return getGroupLinkRows(Groups.FindOne(Query.EQ("groupId", groupId)));
		}

		public List<object> ListGroupMemberAccounts(Guid groupId)
		{
			var members = getGroupMembers(groupId);
			if (members != null)
			{
				// Loads one account per member entry, in the order the entries appear in the
				// group's members array.
				return getGroupMembers(groupId).Select(x => GetAccount(x["accountId"].AsGuid)).ToList();
			}
			else
			{
				return new System.Collections.Generic.List<object>();
			}
		}

		/// <summary>
		/// Returns null rather than an empty list when the group is missing or has no members
		/// field, so callers can substitute their own empty result. The typed foreach casts each
		/// array element to BsonDocument.
		/// </summary>
		private System.Collections.Generic.List<BsonDocument> getGroupMembers(Guid groupId)
		{
			var groupDoc = Groups.FindOne(Query.EQ("groupId", groupId));
			if (groupDoc == null || !groupDoc.Contains("members"))
			{
				return null;
			}

			var members = new System.Collections.Generic.List<BsonDocument>();
			foreach (BsonDocument member in groupDoc["members"].AsBsonArray)
			{
				members.Add(member);
			}
			return members;
		}

		public List<GroupMemberRow> ListGroupMembers(Guid groupId)
		{
			var members = getGroupMembers(groupId);
			if (members == null)
				return new List<GroupMemberRow>();

			return members.Select(x => getGroupMemberRow(x, groupId)).ToList();
		}

		public List<GroupRow> ListGroups()
		{
			var list = new List<GroupRow>();

			foreach (var x in Groups.FindAll())
			{
				list.Add(getGroupRow(x));
			}

			return list;
		}

		public List<GroupRow> ListGroupsByAccount(Guid accountId)
		{
			var l = listGroupsByAccount(accountId);
			if (l != null)
			{
				return l.Select(x => getGroupRow(x)).ToList();
			}
			else
			{
				return new System.Collections.Generic.List<GroupRow>();
			}
		}

		private MongoCursor<BsonDocument> listGroupsByAccount(Guid accountId)
		{
			// The dotted path matches groups whose members array holds any entry with this
			// accountId.
			return Groups.Find(Query.EQ("members.accountId", accountId));
		}

		public List<ListRow> ListListChildren(Guid listId)
		{
			var l = new List<ListRow>();
			// Only direct children are returned; deeper descendants are not followed.
			foreach (var x in Lists.Find(Query.EQ("listParentId", listId)))
			{
				l.Add(getListRow(x));
			}
			return l;
		}
		/// <summary>
		/// Scans every list and, for each activity in it, looks for a non-deleted question whose
		/// answers have votes. Vote values are summed per list and answerer, and only the rows for
		/// the requested account are kept. For example, answers by the account in one list with
		/// votes 2 and -1, plus 3 on another answer, give Votes 4.
		/// </summary>
		public List<ListExpertiseRow> ListListExpertiseByAccount(Guid accountId)
		{
			var lists = Lists.FindAll();
			var list = new List<ListExpertiseRow>();
			foreach (var listDoc in lists)
			{
				// Gets the list of activities for this list.
				var activityIds = getListActivityIds(listDoc);

				foreach (var activityId in activityIds)
				{
					// Gets the list of answers for each question.
					var questionDoc = Activities.FindOne(Query.And(Query.EQ("activityId", activityId), Query.EQ("deleted", false), Query.EQ("type", ActivityTypes.Question), Query.NE("answers.votes", BsonNull.Value)));
					if (questionDoc != null)
					{
						var answers = getAnswers(questionDoc);
						foreach (var answer in answers)
						{
							var answererId = answer["createdBy"].AsGuid;

							// Gets the votes for each answer
							var votes = getVotes(answer);

							// Gets the list expertise object, or builds if it doesn't exist.
							var listExpertiseRow = list.Find(x => x.Id == listDoc["listId"].AsGuid && x.AccountId == answererId);
							if (listExpertiseRow == null)
							{
								listExpertiseRow = getListExpertiseRow(listDoc, answererId);
								list.Add(listExpertiseRow);
							}

							listExpertiseRow.Votes += votes.Sum(x => x["vote"].AsInt32);
						}
					}
				}
			}

			return list.Where(x => x.AccountId == accountId).ToList();
		}

		/// <summary>
		/// Both counts start at zero; the caller adds the Votes afterwards.
		/// </summary>
		public ListExpertiseRow getListExpertiseRow(BsonDocument listDoc, Guid accountId)
		{
			return new ListExpertiseRow(
				listDoc["listId"].AsGuid,
				listDoc["listFeedId"].AsGuid,
				listDoc["name"].AsString,
				listDoc["description"].AsString,
				accountId,
				0,
				0);
		}

		public List<ListRow> ListListFollowersByAccountId(Guid accountId)
		{
			var accountDoc = getAccountDoc(accountId);

			var feedDoc = getFeedDoc(accountDoc["feedId"].AsGuid);

			// Collects the ids of every filter on the account's feed, and the query below returns
			// lists that carry any of them.
			var filterIds = getFeedFilters(feedDoc).Select(x => x["feedFilterId"].AsGuid);

			return Lists.Find(Query.In("feedFilters.feedFilterId", filterIds.ToBsonArray())).Select(x => getListRow(x)).ToList();
		}

		public List<ListRow> ListListFollowersByFeedFilterId(Guid feedFilterId)
		{
			return Lists.Find(Query.EQ("feedFilters.feedFilterId", feedFilterId)).Select(x => getListRow(x)).ToList();
		}

		public List<ListRow> ListListFollowersByPageId(Guid pageId)
		{
			var pageDoc = Pages.FindOne(Query.EQ("pageId", pageId));

			// Follows the same path as the account lookup, but starts from the page's feed.
			var feedDoc = getFeedDoc(pageDoc["feedId"].AsGuid);

			var filterIds = getFeedFilters(feedDoc).Select(x => x["feedFilterId"].AsGuid);

			return Lists.Find(Query.In("feedFilters.feedFilterId", filterIds.ToBsonArray())).Select(x => getListRow(x)).ToList();
		}

		public List<ListRow> ListListFollowersByWords(string[] words)
		{
			var searchFilter = GetSearchFeedFilter(words);

			// When no search filter exists for these words, no list can follow it, so an empty
			// list is returned.
			if (searchFilter != null)
			{
				return Lists.Find(Query.EQ("feedFilters.feedFilterId", searchFilter.FeedFilterId)).Select(x => getListRow(x)).ToList();
			}
			else
			{
				return new System.Collections.Generic.List<ListRow>();
			}
		}

		public List<ListRow> ListLists(Guid currentAccountId, out int rowsTotal, string view = "", int? pagingSize = null, int? currentPage = null)
		{
			// An empty or whitespace view means "all". View names are compared without regard to
			// case, and any name outside the five supported ones throws.
			if (string.IsNullOrWhiteSpace(view)) view = "all";
			if (string.Compare(view, "all", StringComparison.InvariantCultureIgnoreCase) != 0 && string.Compare(view, "new-tags", StringComparison.InvariantCultureIgnoreCase) != 0 && string.Compare(view, "followed-by-me", StringComparison.InvariantCultureIgnoreCase) != 0 && string.Compare(view, "most-followed", StringComparison.InvariantCultureIgnoreCase) != 0 && string.Compare(view, "most-updates", StringComparison.InvariantCultureIgnoreCase) != 0)
				throw new NotSupportedException("Unknown view.");

			// Query.Null matches every list, which the views other than followed-by-me rely on.
			var query = Query.Null as IMongoQuery;
			if (string.Compare(view, "followed-by-me", StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				var accountDoc = getAccountDoc(currentAccountId);

				if (accountDoc != null && accountDoc.ContainsNotNull("listSubscriptions"))
				{
					var listIds = accountDoc["listSubscriptions"].AsBsonArray.OfType<BsonDocument>().Select(x => x["listId"].AsGuid);

					query = Query.In("listId", listIds.ToBsonArray());
				}
				else
				{
					// An account with no subscriptions (or no account document) gets a zero total
					// and no rows, without querying Lists.
					rowsTotal = 0;
					return new List<ListRow>();
				}
			}

			// The total is counted before paging, so it reflects every matching list and not just
			// the current page.
			rowsTotal = (int)Lists.Find(query).Count();

			var cursor = Lists.Find(query);

			if (pagingSize.HasValue)
			{
				// Pages are zero-based: size 20 with page 2 skips 40 rows and returns rows 41 to
				// 60. Setting a page size without a current page throws, because currentPage.Value
				// is read.
				cursor.Skip = pagingSize.Value * currentPage.Value;
				cursor.Limit = pagingSize.Value;
			}

			// The "all" and "followed-by-me" views get no explicit sort.
			if (string.Compare(view, "new-tags", StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				cursor.SetSortOrder(SortBy.Descending("createdUtc"));
			}
			else if (string.Compare(view, "most-followed", StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				cursor.SetSortOrder(SortBy.Descending("followers"));
			}
			else if (string.Compare(view, "most-updates", StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				cursor.SetSortOrder(SortBy.Descending("updates"));
			}

			return cursor.Select(x => getListRow(x)).ToList();
		}

		public List<ListRow> ListListsByActivityId(Guid activityId)
		{
			return Lists.Find(Query.EQ("activities.activityId", activityId)).Select(x => getListRow(x)).ToList();
		}

		public List<ListRow> ListListSuggestions(Guid accountId)
		{
			// Get lists I'm following.
			var accountDoc = getAccountDoc(accountId);
			var listSubscriptions = getAccountListSubscriptions(accountDoc);
			var listIds = listSubscriptions.Select(x => x["listId"].AsGuid);

			// Get all lists I'm not following.
			// Order by most popular.
			return Lists.Find(Query.NotIn("listId", listIds.ToBsonArray())).SetSortOrder(SortBy.Descending(new string[] { "followers" })).Select(x => getListRow(x)).ToList();
		}
	}
}
