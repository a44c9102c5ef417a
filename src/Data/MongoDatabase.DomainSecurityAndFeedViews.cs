/*
 * Reads and writes MongoDB documents for domain security entries, feeds and feed filters, filter
 * sources, account subscriptions, feed views and images. Accounts and groups are array elements
 * inside a domain security document, and filters are array elements inside a feed document. Reads
 * therefore find the parent document by a nested id and then scan its array in memory, while
 * writes use the positional "$" operator to change only the matched element. Most writes pass
 * SafeMode.True so that DocumentsAffected can be checked, and throw ItemNotFoundException when it
 * is zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.GridFS;
using Nordetra.Data;
using Newtonsoft.Json;
using Pulse.Data;

namespace Pulse.Data {
	public partial class MongoDatabase : IDatabase {
		public DomainSecurityGroupRow GetDomainSecurityGroup(Guid id) {
			// The dotted-path query only finds the parent document that holds a matching group, so
			// the loop below still has to pick out the exact element within its "groups" array.
			var domainSecurityRow = DomainSecurity.FindOne(Query.EQ("groups.domainSecurityGroupId", id));
			if (domainSecurityRow == null) {
				return null;
			}
			foreach (var x in domainSecurityRow["groups"].AsBsonArray) {
				var doc = (BsonDocument)x;
				if (doc["domainSecurityGroupId"].AsGuid == id) {
					return getDomainSecurityGroupRow(doc);
				}
			}
			return null;
		}

		public List<DomainSecurityRow> ListDomainSecurity() {
			// Every domain security document is read, with no filter or paging, and each one is
			// converted by getDomainSecurityRow.
			List<DomainSecurityRow> rows = new List<DomainSecurityRow>();
			var cursor = DomainSecurity.FindAll();
			foreach (var doc in cursor) {
				rows.Add(getDomainSecurityRow(doc));
			}

			return rows;
		}

		public List<DomainSecurityAccountRow> ListDomainSecurityAccounts(Guid domainSecurityId) {
			var domainSecurityRow = DomainSecurity.FindOne(Query.EQ("domainSecurityId", domainSecurityId));
			// A missing domain security document gives null, while a document without an
			// "accounts" field gives an empty list, so callers can tell the two cases apart.
			if (domainSecurityRow == null) {
				return null;
			}
			var rows = new List<DomainSecurityAccountRow>();
			if (domainSecurityRow.Contains("accounts")) {
				foreach (var x in domainSecurityRow["accounts"].AsBsonArray) {
					var doc = (BsonDocument)x;
					rows.Add(getDomainSecurityAccountRow(doc));
				}
			}
			return rows;
		}

		public List<DomainSecurityGroupRow> ListDomainSecurityGroups(Guid domainSecurityId) {
			var domainSecurityRow = DomainSecurity.FindOne(Query.EQ("domainSecurityId", domainSecurityId));
			if (domainSecurityRow == null) {
				return null;
			}
			var rows = new List<DomainSecurityGroupRow>();
			// ContainsNotNull means a missing or null "groups" field yields an empty list rather
			// than an error.
			if (domainSecurityRow.ContainsNotNull("groups")) {
				foreach (var x in domainSecurityRow["groups"].AsBsonArray) {
					var doc = (BsonDocument)x;
					rows.Add(getDomainSecurityGroupRow(doc));
				}
			}
			return rows;
		}

		public void DeleteDomainSecurity(Guid id) {
			// RequestStart keeps the removal inside one request on one connection. SafeMode.True
			// waits for the server's reply so that DocumentsAffected is reliable, and a result of
			// zero means the id was unknown.
			using (var request = _database.RequestStart()) {
				var result = DomainSecurity.Remove(Query.EQ("domainSecurityId", id), SafeMode.True);
				if (result.DocumentsAffected < 1) {
					throw new ItemNotFoundException();
				}
			}
		}

		public void DeleteDomainSecurityAccount(Guid id) {
			// The query selects the parent document, and Pull removes every element of its
			// "accounts" array that has this id. Without a multi flag, only the first matching
			// parent document is changed.
			var result = DomainSecurity.Update(Query.EQ("accounts.domainSecurityAccountId", id), Update.Pull("accounts", Query.EQ("domainSecurityAccountId", id)), SafeMode.True);
			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteDomainSecurityGroup(Guid id) {
			var result = DomainSecurity.Update(Query.EQ("groups.domainSecurityGroupId", id), Update.Pull("groups", Query.EQ("domainSecurityGroupId", id)), SafeMode.True);
			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		/// <summary>
		/// An update is done as a pull of the old element followed by CreateDomainSecurityAccount
		/// with the same id. An unknown id throws before anything is created. If the create step
		/// fails, the old element has already been pulled. domainSecurityId is passed to the create
		/// call rather than taken from the parent the element was pulled from.
		/// </summary>
		public void UpdateDomainSecurityAccount(Guid id, Guid accountId, int accessLevel, Guid domainSecurityId) {
			using (var request = _database.RequestStart()) {
				var result = DomainSecurity.Update(Query.EQ("accounts.domainSecurityAccountId", id), Update.Pull("accounts", Query.EQ("domainSecurityAccountId", id)), SafeMode.True);
				if (result.DocumentsAffected < 1L) {
					throw new ItemNotFoundException("could not find existing domainSecurityAccountId");
				}
				this.CreateDomainSecurityAccount(id, accountId, accessLevel, domainSecurityId);
			}
		}

		/// <summary>
		/// Uses the same pull-then-create sequence as UpdateDomainSecurityAccount, with groups in
		/// place of accounts.
		/// </summary>
		public void UpdateDomainSecurityGroup(Guid id, Guid groupId, int accessLevel, Guid domainSecurityId) {
			using (var request = _database.RequestStart()) {
				var result = DomainSecurity.Update(Query.EQ("groups.domainSecurityGroupId", id), Update.Pull("groups", Query.EQ("domainSecurityGroupId", id)), SafeMode.True);
				if (result.DocumentsAffected < 1L) {
					throw new ItemNotFoundException("could not find existing domainSecurityGroupId");
				}
				this.CreateDomainSecurityGroup(id, groupId, accessLevel, domainSecurityId);
			}

		}

		public void CreateFeed(FeedRow feed) {
			var f = new BsonDocument();
			f["feedId"] = feed.Id;
			f["name"] = feed.Name;
			// New feeds always start with deleted set to false. ParentFeedId, Url and ExternalKey
			// pass through optional before they are stored.
			f["deleted"] = false;
			f["domainSecurityId"] = feed.DomainSecurityId;
			f["entityTypeId"] = feed.EntityTypeId;
			f["parentFeedId"] = optional(feed.ParentFeedId);
			f["url"] = optional(feed.Url);
			f["externalKey"] = optional(feed.ExternalKey);

			Feeds.Insert(f);
		}

		public void CreateFeedFilter(FeedFilterRow filter) {
			var f = new BsonDocument();
			f["feedFilterId"] = filter.Id;
			f["name"] = filter.Name;
			if (filter.Description != null) {
				f["description"] = filter.Description;
			}
			f["feedType"] = filter.FeedType;
			f["isPrimary"] = filter.IsPrimary;
			f["domainSecurityId"] = filter.DomainSecurityId;
			// The follower and update counters start at zero. CreateFeedSubscription raises
			// "followers" on this element by one.
			f["followers"] = 0;
			f["updates"] = 0;

			// The filter is pushed into the feed's "filters" array. A feedId that matches no feed
			// throws after the write.
			var result = Feeds.Update(Query.EQ("feedId", filter.FeedId), Update.Push("filters", f), SafeMode.True);
			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		public void UpdateFeedFilter(FeedFilterRow row) {
			// No SafeMode and no result check are used here, so a filter id that matches nothing
			// changes nothing and raises no error. Description is always set, which stores null
			// when it is null.
			Feeds.Update(Query.EQ("filters.feedFilterId", row.Id),
				Update.Set("filters.$.name", row.Name)
				.Set("filters.$.description", row.Description));
		}

		/// <summary>
		/// Source fields are stored directly on the filter element, so each filter holds at most
		/// one source. Calling this again overwrites the existing source. "state" is written
		/// only when it is non-null, so a null value keeps any earlier state.
		/// </summary>
		public void CreateFeedFilterSource(FeedFilterSourceRow source) {
			var x = Update.Set("filters.$.feedFilterSourceId", source.Id)
				.Set("filters.$.sourceType", source.SourceType)
				.Set("filters.$.configuration", source.Configuration);
			if (source.SourceState != null) {
				x = x.Set("filters.$.state", source.SourceState);
			}

			// "$" in the update above refers to the filter element whose feedFilterId matched this
			// query.
			var result = Feeds.Update(Query.EQ("filters.feedFilterId", source.FeedFilterId), x, SafeMode.True);

			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteFeedFilterSource(Guid feedFilterId) {
			// The four source fields are removed from the matched filter, while the filter element
			// itself stays in the feed.
			Feeds.Update(Query.EQ("filters.feedFilterId", feedFilterId), Update.Unset("filters.$.feedFilterSourceId")
				.Unset("filters.$.sourceType")
				.Unset("filters.$.configuration")
				.Unset("filters.$.state"));
		}

		public FeedFilterSourceRow GetFeedFilterSource(Guid id) {
			// ElemMatch finds the feed holding the source. Inside the loop, the Contains check is
			// needed because filters without a source lack the field, and reading a missing name
			// through the BsonDocument indexer throws.
			var doc = Feeds.FindOne(Query.ElemMatch("filters", Query.EQ("feedFilterSourceId", id)));
			if (doc == null) {
				return null;
			}
			foreach (var x in doc["filters"].AsBsonArray) {
				var filter = (BsonDocument)x;
				if (filter.Contains("feedFilterSourceId") && filter["feedFilterSourceId"].AsGuid == id) {
					return getFeedFilterSourceRow(filter);
				}
			}
			return null;
		}

		public FeedFilterSourceRow GetFeedFilterSourceByFeedFilterId(Guid feedFilterId) {
			var doc = Feeds.FindOne(Query.ElemMatch("filters", Query.EQ("feedFilterId", feedFilterId)));
			if (doc == null) {
				return null;
			}
			foreach (var x in doc["filters"].AsBsonArray) {
				var filter = (BsonDocument)x;
				// The filter element is passed to getFeedFilterSourceRow whether or not it
				// currently has source fields set.
				if (filter["feedFilterId"].AsGuid == feedFilterId) {
					return getFeedFilterSourceRow(filter);
				}
			}
			return null;
		}

		public void UpdateFeedFilterSourceConfiguration(Guid feedFilterId, string sourceType, string configuration) {
			// Inside ElemMatch, both conditions must hold on the same element, so the filter must
			// already have a source. A filter without one matches nothing, and the method throws
			// ItemNotFoundException.
			var result = Feeds.Update(Query.ElemMatch("filters", Query.And(Query.EQ("feedFilterId", feedFilterId), Query.Exists("feedFilterSourceId", true))), Update.Set("filters.$.sourceType", sourceType)
				.Set("filters.$.configuration", configuration), SafeMode.True);

			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		public void UpdateFeedFilterSourceConfigurationState(Guid feedFilterSourceId, string state) {
			// The filter is found by its source id, not its filter id, and only its "state" field
			// is overwritten.
			var result = Feeds.Update(Query.EQ("filters.feedFilterSourceId", feedFilterSourceId), Update.Set("filters.$.state", state), SafeMode.True);

			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		public void CreateFeedSubscription(FeedSubscriptionRow subscription) {
			// Account Collection
			if (Accounts.Count(Query.And(Query.EQ("accountId", subscription.AccountId), Query.EQ("subscriptions.feedFilterId", subscription.FeedFilterId))) > 0) {
				throw new DuplicateActionPulseException();
			}

			var s = new BsonDocument();
			s["feedFilterId"] = subscription.FeedFilterId;
			s["subscriptionId"] = subscription.Id;
			s["enableNotifications"] = subscription.EnableNotifications;

			// Because the duplicate check and this push come first, the follower count is only
			// raised once the account has actually gained the subscription.
			var result = Accounts.Update(Query.EQ("accountId", subscription.AccountId), Update.Push("subscriptions", s), SafeMode.True);
			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}

			// Feed Collections
			var feedResult = Feeds.Update(
				Query.EQ("filters.feedFilterId", subscription.FeedFilterId),
				Update.Inc("filters.$.followers", 1)
			);
			followList(subscription.AccountId, subscription.FeedFilterId, true);
		}

		public void UpdateFeedSubscription(FeedSubscriptionRow subscription) {
			// The subscription is found by its id; callers such as FeedStore.UpdateSubscription
			// leave the account id empty.
			var result = Accounts.Update(Query.And(Query.EQ("deleted", false), Query.EQ("subscriptions.subscriptionId", subscription.Id)), Update.Set("subscriptions.$.enableNotifications", subscription.EnableNotifications), SafeMode.True);
			// Besides an unknown subscription id, a subscription belonging to an account whose
			// "deleted" field is not false also ends up here.
			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		public FeedSubscriptionRow GetFeedSubscription(Guid feedSubscriptionId) {
			var doc = Accounts.FindOne(Query.ElemMatch("subscriptions", Query.EQ("subscriptionId", feedSubscriptionId)));
			if (doc == null) {
				return null;
			}

			// The account id is taken from the parent document, because the subscription element
			// itself does not store it.
			var subscription = doc["subscriptions"].AsBsonArray.OfType<BsonDocument>().FirstOrDefault(x => x["subscriptionId"].AsGuid == feedSubscriptionId);
			return getFeedSubscriptionRow(subscription, doc["accountId"].AsGuid);
		}

		public FeedSubscriptionRow GetFeedFilterSubscription(Guid accountId, Guid feedfilterId) {
			var doc = Accounts.FindOne(Query.EQ("accountId", accountId));
			if (doc == null) {
				return null;
			}

			// If the account has no element for this filter, FirstOrDefault gives null, and that
			// null is passed on to getFeedSubscriptionRow.
			var subscription = doc["subscriptions"].AsBsonArray.OfType<BsonDocument>().FirstOrDefault(x => x["feedFilterId"].AsGuid == feedfilterId);
			return getFeedSubscriptionRow(subscription, accountId);
		}

		public void CreateFeedView(Guid id, string name, Guid accountId, int type) {
			// View names are unique per account only through this count, which runs as a separate
			// step before the insert.
			if (FeedViews.Count(Query.And(Query.EQ("accountId", accountId), Query.EQ("name", name))) > 0) {
				throw new DuplicateActionPulseException("A view with this name already exists for this account.");
			}

			var v = new BsonDocument();
			v["feedViewId"] = id;
			v["name"] = name;
			v["accountId"] = accountId;
			v["type"] = type;

			FeedViews.Insert(v);
		}

		public void UpdateFeedView(Guid id, string name, Guid accountId) {
			// NE excludes the view being updated, so keeping its current name passes. For example,
			// renaming view A from "Work" to "Work" counts zero matches. The check runs against
			// the target accountId, which may also change.
			if (FeedViews.Count(Query.And(Query.EQ("accountId", accountId), Query.EQ("name", name), Query.NE("feedViewId", id))) > 0) {
				throw new DuplicateActionPulseException("A view with this name already exists for this account.");
			}
			var result = FeedViews.Update(Query.EQ("feedViewId", id), Update.Set("name", name).Set("accountId", accountId), SafeMode.True);
			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}

		public void CreateFeedViewMember(Guid id, Guid feedViewId, Guid feedFilterId) {
			// The push is skipped only when an element matches both feedFilterId and this member
			// id. The same filter under a different member id is added again. An unknown view
			// counts zero, so the push runs, affects nothing, and throws.
			if (FeedViews.Count(Query.And(Query.EQ("feedViewId", feedViewId), Query.ElemMatch("feedFilters", Query.And(Query.EQ("feedFilterId", feedFilterId), Query.EQ("feedViewFeedFilterId", id))))) < 1) {
				var f = new BsonDocument();
				f["feedViewFeedFilterId"] = id;
				f["feedFilterId"] = feedFilterId;
				f["feedViewId"] = feedViewId;

				var result = FeedViews.Update(Query.EQ("feedViewId", feedViewId), Update.Push("feedFilters", f), SafeMode.True);
				if (result.DocumentsAffected < 1L) {
					throw new ItemNotFoundException();
				}
			}
		}

		public List<FeedViewMemberRow> ListFeedViewMembers(Guid feedViewId) {
			var doc = FeedViews.FindOne(Query.EQ("feedViewId", feedViewId));
			// An unknown view gives an empty list, unlike the domain security listings, which
			// return null in that case.
			var rows = new List<FeedViewMemberRow>();
			if (doc != null) {
				if (doc.ContainsNotNull("feeds")) {
					// Members from the "feeds" array come first, followed by those from
					// "feedFilters". Both are converted by the same getFeedViewMemberRow.
					rows.AddRange(doc["feeds"].AsBsonArray.OfType<BsonDocument>().Select(x => getFeedViewMemberRow(x)));
				}
				if (doc.ContainsNotNull("feedFilters")) {
					rows.AddRange(doc["feedFilters"].AsBsonArray.OfType<BsonDocument>().Select(x => getFeedViewMemberRow(x)));
				}
			}
				
			return rows;
		}

		public List<FeedViewRow> ListFeedViewsByAccountId(Guid accountId) {
			// Sorting by name is done by the server, before the rows are converted.
			return FeedViews.Find(Query.EQ("accountId", accountId)).SetSortOrder(SortBy.Ascending("name")).Select(x => getFeedViewRow(x)).ToList();
		}

		public void CreateImage(ImageRow image) {
			var f = new BsonDocument();
			f["imageId"] = image.Id;
			f["isAvatar"] = image.IsAvatar;
			f["fileName"] = image.FileName;
			f["contentType"] = image.ContentType;
			f["createdBy"] = image.CreatedBy;
			// postedUtc is the clock at insert time. Any time value on the ImageRow is not used.
			f["postedUtc"] = DateTime.UtcNow;
			f["deleted"] = image.Deleted;

			// The bytes are uploaded to GridFS under the file name before the metadata document is
			// written. If the upload throws, no Images document is created, and gridFSId links the
			// two afterwards.
			var file = GridFS.Upload(new MemoryStream(image.Data, false), image.FileName);
			f["gridFSId"] = file.Id;

			Images.Insert(f);
		}

		public void DeleteImage(Guid imageId) {
			// Only the Images metadata document is removed here. This method does not touch the
			// GridFS file referenced by gridFSId.
			var result = Images.Remove(Query.EQ("imageId", imageId), SafeMode.True);		// Remove the doc
			if (result.DocumentsAffected < 1L) {
				throw new ItemNotFoundException();
			}
		}
	}
}
