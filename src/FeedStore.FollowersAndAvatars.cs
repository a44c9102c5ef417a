/*
 * Implements the subscription, follower-listing, avatar, file, video and image operations of
 * FeedStore on top of _database, acting for the account in PulseContext.Current.SecurityContext.
 * Phrase subscriptions share one path: WordParser splits the phrase, an existing search feed
 * filter is reused or a new one is created under the Searches feed, and the subscription or list
 * membership is written inside Retry.SnapshotTransaction. Follower and following queries map
 * database rows into UserAccount, ListSummary or PageSummary objects, some dropping the entry
 * whose feed is the subject's own. Avatar writes re-encode a Bitmap, clear that feed's entry in
 * _feedAvatarVersions and hand the row to a per-kind database setter, and GetFeedAvatarId refills
 * that cache on a miss. File and video uploads read the input stream in fixed-size chunks,
 * creating the row from the first chunk and appending the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Pulse.Data;
using Nordetra.Data;
using System.Resources;
using System.Data.SqlClient;
using Pulse;
using Pulse.Text;
using System.Drawing.Imaging;
using System.Drawing;
using System.Text;

namespace Pulse
{
	public partial class FeedStore
	{
		#region ISubscriptionStore Members


		/// <summary>
		/// Toggles notifications on the current account's subscription to the given filter by
		/// reading the subscription row, changing one flag and writing the whole row back.
		/// </summary>
		public void SetNotifications(IFeedFilter feedFilter, bool enabled)
		{
			try
			{
				var sub = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, feedFilter.FeedFilterId);
				sub.EnableNotifications = enabled;
				_database.UpdateFeedSubscription(sub);
			}
			catch (ItemNotFoundException ex)
			{
				// A missing subscription is reported as NoActionPulseException so callers can
				// treat it as a no-op rather than a lookup failure.
				throw new NoActionPulseException("The current account has no subscription.", ex);
			}
		}

		/// <summary>
		/// Without feedId this targets the current account's subscription to the target account's
		/// primary feed filter; with feedId the value is used directly as the feed filter id in the
		/// subscription lookup.
		/// </summary>
		public void SetNotificationsForAccount(Account account, bool enabled, Guid? feedId = null)
		{
			// Rejected before any database read, so asking about your own account never reaches
			// the subscription lookup.
			if (account.Id == PulseContext.Current.SecurityContext.Account.Id)
			{
				throw new InvalidOperationException("An account cannot be unsubscribed from itself.");
			}

			// Read outside the try block, so only the subscription lookups below have
			// ItemNotFoundException translated into NoActionPulseException.
			FeedFilterRow primaryFeedFilter = _database.GetPrimaryFeedFilter(account.FeedId);

			try
			{
				if (!feedId.HasValue)
				{
					var sub = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, primaryFeedFilter.Id);
					sub.EnableNotifications = enabled;
					_database.UpdateFeedSubscription(sub);
				}
				else
				{
					var sub = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, feedId.Value);
					sub.EnableNotifications = enabled;
					_database.UpdateFeedSubscription(sub);
				}
			}
			catch (ItemNotFoundException ex)
			{
				throw new NoActionPulseException("The current account has no subscription.", ex);
			}
		}

		/// <summary>
		/// Removes a subscription by id; the undeliver step runs before the delete, and both run
		/// inside one Retry.SnapshotTransaction call.
		/// </summary>
		public void Unsubscribe(Guid subscriptionId)
		{
			try
			{
				Retry.SnapshotTransaction(() =>
				{
					_database.UndeliverFeedSubscription(subscriptionId);
					_database.DeleteFeedSubscription(subscriptionId);
				});
			}
			catch (ItemNotFoundException ex)
			{
				throw new NoActionPulseException("The current account has no subscription.", ex);
			}
		}
    
		/// <summary>
		/// The phrase is normalised by WordParser first, so the check matches on the parsed word
		/// array rather than the raw text.
		/// </summary>
		public bool HasSearchSubscription(string phrase)
		{
			var parser = new WordParser();
			string[] words = parser.Parse(phrase);

			bool result = _database.CheckSearchSubscription(PulseContext.Current.SecurityContext.Account.Id, words);

			return result;
		}

		/// <summary>
		/// Subscribes the current account to a phrase, creating the shared search feed filter the
		/// first time anyone uses that word set.
		/// </summary>
		public void SubscribeToPhrase(string phrase)
		{
			var parser = new WordParser();
			string[] words = parser.Parse(phrase);
			
			// Looked up before the transaction starts; a null result selects the branch that
			// creates the filter.
			var searchFeed = _database.GetSearchFeedFilter(words);

			Retry.SnapshotTransaction(() =>
			{
				if (searchFeed == null)
				{
					var searchesFeed = _database.GetFeed(DatabaseConstants.FeedIds.Searches);
					// The filter's name is the parsed words joined by single spaces; for example,
					// if the parser returns "big" and "cats", the name is "big cats".
					var feedFilter = new FeedFilterRow(Guid.NewGuid(), DatabaseConstants.FeedIds.Searches, string.Join(" ", words), null, true, searchesFeed.DomainSecurityId);

					// Order matters: the feed filter row must exist before the search filter row
					// and the subscription that refer to its Id.
					_database.CreateFeedFilter(feedFilter);
					_database.CreateSearchFeedFilter(Guid.NewGuid(), feedFilter.Id, words);
					_database.CreateFeedSubscription(new FeedSubscriptionRow(Guid.NewGuid(), feedFilter.Id, PulseContext.Current.SecurityContext.Account.Id, false));
				}
				else
				{
					try
					{
						// An existing filter may already carry this account's subscription; the
						// duplicate key on insert is how that case is detected.
						_database.CreateFeedSubscription(new FeedSubscriptionRow(Guid.NewGuid(), searchFeed.FeedFilterId, PulseContext.Current.SecurityContext.Account.Id, false));
					}
					catch (DuplicateKeyException ex)
					{
						throw new DuplicateActionPulseException("The current account is already subscribed.", ex);
					}
				}
			});
		}

		/// <summary>
		/// Parses the phrase with WordParser and forwards the word array, so both list entry points
		/// share one code path.
		/// </summary>
		public void ListSubscribeToPhrase(Guid listId, string phrase)
		{
			var parser = new WordParser();
			string[] words = parser.Parse(phrase);

			ListSubscribeToWords(listId, words);
		}

		/// <summary>
		/// Attaches a search feed filter for the given words to a list, reusing an existing filter
		/// or creating one under the Searches feed.
		/// </summary>
		public void ListSubscribeToWords(Guid listId, string[] words)
		{
			// Callers who cannot view public content are refused before any database access.
			if (!PulseContext.Current.SecurityContext.CanViewPublicContent)
				throw new AccessDeniedPulseException();

			var searchFeed = _database.GetSearchFeedFilter(words);

			// Assigned on every branch inside the transaction lambda before the membership row is
			// built from it.
			Guid feedFilterId;

			Retry.SnapshotTransaction(() =>
			{
				if (searchFeed == null)
				{
					var searchesFeed = _database.GetFeed(DatabaseConstants.FeedIds.Searches);
					var feedFilter = new FeedFilterRow(Guid.NewGuid(), DatabaseConstants.FeedIds.Searches, string.Join(" ", words), null, true, searchesFeed.DomainSecurityId);

					_database.CreateFeedFilter(feedFilter);
					_database.CreateSearchFeedFilter(Guid.NewGuid(), feedFilter.Id, words);
					feedFilterId = feedFilter.Id;
				}
				else
				{
					feedFilterId = searchFeed.FeedFilterId;
				}

				try
				{
					// Both branches converge here; a duplicate key means the list already holds
					// this filter, reported as DuplicateActionPulseException.
					_database.AddListFeedFilterMember(new ListFeedFilterMemberRow(Guid.NewGuid(), listId, feedFilterId));
				}
				catch (DuplicateKeyException ex)
				{
					throw new DuplicateActionPulseException("The current tag is already subscribed.", ex);
				}

			});
		}

		/// <summary>
		/// Finds the search filter for the parsed words, then the current account's subscription to
		/// it, and undelivers then deletes it inside one transaction call.
		/// </summary>
		public void UnsubscribeFromPhrase(string phrase)
		{
			var parser = new WordParser();
			string[] words = parser.Parse(phrase);

			Retry.SnapshotTransaction(() =>
			{
				var subscription = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, _database.GetSearchFeedFilter(words).FeedFilterId);
				_database.UndeliverFeedSubscription(subscription.Id);
				_database.DeleteFeedSubscription(subscription.Id);
			});
		}

		public List<SearchSubscription> ListMySearchSubscriptions()
		{
			return ListSearchSubscriptions(PulseContext.Current.SecurityContext.Account.Id);
		}

		/// <summary>
		/// Builds one SearchSubscription per search feed filter the account is subscribed to; an
		/// account with none gets an empty list.
		/// </summary>
		public List<SearchSubscription> ListSearchSubscriptions(Guid accountId)
		{
			List<SearchSubscription> ret = new List<SearchSubscription>();

			foreach (var searchFeedFilter in _database.ListSearchFeedFiltersByAccountId(accountId))
			{
				ret.Add(SearchSubscription.CreateFrom(searchFeedFilter));
			}

			return ret;    
		}

		/// <summary>
		/// Lists user followers of a filter, skipping the user whose own feed is the filtered feed
		/// so an owner does not appear as its own follower.
		/// </summary>
		public List<UserAccount> ListUserFollowers(IFeedFilter feed)
		{
			var ret = new List<UserAccount>();
			foreach (dynamic userSummary in _database.ListUserFollowersByFeedFilterId(feed.FeedFilterId))
			{
				// Rows arrive as dynamic, so CreateFrom is bound at runtime; the cast throws
				// InvalidCastException if the result is not a UserAccount.
				var userAccount = (UserAccount) Account.CreateFrom(userSummary);
				if (userAccount.FeedId != feed.FeedId)
					ret.Add(userAccount);
			}

			return ret;
		}

		/// <summary>
		/// The account is loaded first only to learn its FeedId, which is used to drop the account
		/// itself from its follower list.
		/// </summary>
		public List<UserAccount> ListUserFollowersForAccount(Guid accountId)
		{
			Account account = _accountStore.GetAccount(accountId);

			var ret = new List<UserAccount>();
			foreach (dynamic userSummary in _database.ListUserFollowersByAccountId(accountId))
			{
				var userAccount = (UserAccount)Account.CreateFrom(userSummary);
				if (userAccount.FeedId != account.FeedId)
					ret.Add(userAccount);
			}

			return ret;
		}

		/// <summary>
		/// Rows are typed UserRow here and mapped with UserAccount.CreateFrom, with no
		/// self-filtering.
		/// </summary>
		public List<UserAccount> ListUserFollowersForActivity(Guid activityId)
		{
			var ret = new List<UserAccount>();
			foreach (UserRow userSummary in _database.ListUserFollowersByActivityId(activityId))
			{
				ret.Add(UserAccount.CreateFrom(userSummary));
			}

			return ret;
		}

		public List<ListSummary> ListListFollowersForAccount(Account account)
		{
			var ret = new List<ListSummary>();
			foreach (ListRow listSummary in _database.ListListFollowersByAccountId(account.Id))
			{
				ret.Add(ListSummary.CreateFrom(listSummary));
			}

			return ret;
		}

		public List<ListSummary> ListListFollowersForAccount(Guid accountId)
		{
			var ret = new List<ListSummary>();
			foreach (ListRow listSummary in _database.ListListFollowersByAccountId(accountId))
			{
				ret.Add(ListSummary.CreateFrom(listSummary));
			}

			return ret;
		}

		public List<ListSummary> ListListFollowersForFeedFilter(Guid feedFilterId)
		{
			var ret = new List<ListSummary>();
			foreach (var listSummary in _database.ListListFollowersByFeedFilterId(feedFilterId))
			{
				ret.Add(ListSummary.CreateFrom(listSummary));
			}

			return ret;    
		}

		/// <summary>
		/// Finds lists following the search filter whose words match the parsed phrase; the
		/// database query takes the word array, not the raw text.
		/// </summary>
		public List<ListSummary> ListListFollowersForPhrase(string phrase)
		{
			var ret = new List<ListSummary>();

			var parser = new WordParser();
			string[] words = parser.Parse(phrase);

			foreach (var listSummary in _database.ListListFollowersByWords(words))
			{
				ret.Add(ListSummary.CreateFrom(listSummary));
			}

			return ret;
		}

		/// <summary>
		/// Same self-exclusion as the follower query: the account's own feed is removed from the
		/// accounts it follows.
		/// </summary>
		public List<UserAccount> ListUserFollowingForAccount(Guid accountId)
		{
			Account account = _accountStore.GetAccount(accountId);

			var ret = new List<UserAccount>();
			foreach (dynamic userSummary in _database.ListUserFollowingByAccountId(accountId))
			{
				var userAccount = (UserAccount) Account.CreateFrom(userSummary);
				if (userAccount.FeedId != account.FeedId)
					ret.Add(userAccount);
			}

			return ret;
		}

		/// <summary>
		/// The ownFeed and systemPages arguments are passed straight to the database query; a null
		/// systemPages is forwarded as null.
		/// </summary>
		public List<PageSummary> ListPageFollowingForAccount(Guid accountId, bool ownFeed, bool? systemPages = null)
		{
			var ret = new List<PageSummary>();

			foreach (PageRow pageSummary in _database.ListPageFollowingByAccountId(accountId, ownFeed, systemPages))
			{
				ret.Add(PageSummary.CreateFrom(pageSummary));
			}

			return ret;
		}

		public List<ListSummary> ListListFollowingForAccount(Guid accountId)
		{
			var ret = new List<ListSummary>();

			foreach (ListRow listSummary in _database.ListListSubscriptionsByAccount(accountId))
			{
				ret.Add(ListSummary.CreateFrom(listSummary));
			}

			return ret;
		}

		/// <summary>
		/// No self-filtering is applied for page or list followers, unlike the account-based
		/// follower queries.
		/// </summary>
		public List<UserAccount> ListUserFollowersForPage(Guid pageId)
		{
			var ret = new List<UserAccount>();
			foreach (dynamic userSummary in _database.ListUserFollowersByPageId(pageId))
			{
				ret.Add((UserAccount)Account.CreateFrom(userSummary));
			}

			return ret;
		}

		public List<ListSummary> ListListFollowersForPage(Guid pageId)
		{
			var ret = new List<ListSummary>();
			foreach (ListRow listSummary in _database.ListListFollowersByPageId(pageId))
			{
				ret.Add(ListSummary.CreateFrom(listSummary));
			}

			return ret;    
		}

		public List<UserAccount> ListUserFollowersForList(Guid listId)
		{
			var ret = new List<UserAccount>();
			foreach (dynamic userSummary in _database.ListUserFollowersByListId(listId))
			{
				ret.Add((UserAccount)Account.CreateFrom(userSummary));
			}

			return ret;
		}

		/// <summary>
		/// The summary overloads below only extract the Id and delegate to the Guid versions.
		/// </summary>
		public List<UserAccount> ListUserFollowersForList(ListSummary listSummary)
		{
			return ListUserFollowersForList(listSummary.Id);
		}

		public List<ListSummary> ListListFollowersForPage(PageSummary pageSummary)
		{
			return ListListFollowersForPage(pageSummary.Id);
		}

		public List<UserAccount> ListUserFollowersForPage(PageSummary pageSummary)
		{
			return ListUserFollowersForPage(pageSummary.Id);
		}

		public List<UserAccount> ListUserFollowersForAccount(Account account)
		{
			return ListUserFollowersForAccount(account.Id);
		}
		#endregion

		#region IAvatarStore Members

		/// <summary>
		/// Sets the avatar of the signed-in account by passing its account id on to
		/// SetAccountAvatar.
		/// </summary>
		public void SetMyAvatar(Bitmap image)
		{
			var stream = PulseContext.Current.SecurityContext.Account.Id;
			SetAccountAvatar(image, stream);
		}

		public void SetAccountAvatar(Bitmap image, Guid accountId)
		{
			// The anonymous account id is refused with InvalidOperationException; every other
			// account id goes through setAvatar with the account avatar setter.
			if (accountId != DatabaseConstants.AccountIds.Anonymous)
				setAvatar(image, accountId, _database.SetAccountAvatar);
			else
				throw new InvalidOperationException("The anonymous account avatar cannot be changed");
		}

		public void SetPageAvatar(Bitmap image, Guid pageId)
		{
			setAvatar(image, pageId, _database.SetPageAvatar);
		}

		public void SetListAvatar(Bitmap image, Guid listId)
		{
			setAvatar(image, listId, _database.SetListAvatar);
		}

		/// <summary>
		/// Walks the codecs returned by ImageCodecInfo.GetImageDecoders and returns the first whose
		/// FormatID equals the format's Guid, or null when none matches.
		/// </summary>
		private ImageCodecInfo GetEncoder(ImageFormat format)
		{

			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

			foreach (ImageCodecInfo codec in codecs)
			{
				if (codec.FormatID == format.Guid)
				{
					return codec;
				}
			}
			return null;
		}

		/// <summary>
		/// Shared avatar writer: resolves the stream at AccessLevel.Owner, clears its cached avatar
		/// version, encodes the bitmap and hands the new ImageRow to the supplied setter.
		/// </summary>
		private void setAvatar(Bitmap image, Guid streamId, Action<Guid, ImageRow> set)
		{
			var stream = GetStream(streamId, AccessLevel.Owner);

			try
			{
				// Dropping the cached version makes the next GetFeedAvatarId call read the new
				// avatar id from the database.
				_feedAvatarVersions.Remove(stream.FeedId);
			}
			catch (KeyNotFoundException) { }

			using (var stream1 = new MemoryStream())
			{
				// Only BMP and TIFF sources are stored as PNG; every other raw format, PNG and GIF
				// included, is re-encoded as JPEG in the else branch.
				if (image.RawFormat.Guid == ImageFormat.Bmp.Guid || image.RawFormat.Guid == ImageFormat.Tiff.Guid)
				{
					image.Save(stream1, ImageFormat.Png);
					byte[] data = stream1.ToArray();

					set(streamId, new ImageRow(
						Guid.NewGuid(),
						"avatar.png",
						"image/png",
						PulseContext.Current.SecurityContext.Account.Id,
						data, true));
				}
				else
				{
					System.Drawing.Imaging.ImageCodecInfo jpgInfo = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);

					// Create an Encoder object based on the GUID
					// for the Quality parameter category.

					System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;

					// Create an EncoderParameters object.
					// An EncoderParameters object has an array of EncoderParameter
					// objects. In this case, there is only one
					// EncoderParameter object in the array.
					EncoderParameters myEncoderParameters = new EncoderParameters(1);

					// Quality comes from configuration, so changing JpegQuality changes every JPEG
					// avatar saved afterwards.
					EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, PulseConfiguration.Current.JpegQuality);
					myEncoderParameters.Param[0] = myEncoderParameter;
					image.Save(stream1, jpgInfo, myEncoderParameters);

					byte[] data = stream1.ToArray();

					set(streamId, new ImageRow(
						Guid.NewGuid(),
						"avatar.jpeg",
						"image/jpeg",
						PulseContext.Current.SecurityContext.Account.Id,
						data, true));
				}
			}
		}

		/// <summary>
		/// The three overloads with modified return the avatar id plus its PostedUtc; the overloads
		/// below discard the timestamp.
		/// </summary>
		public Guid GetAccountAvatarId(Guid accountId, out DateTime modified)
		{
			return getAvatarId(accountId, out modified, _database.GetAccountAvatarWithoutData);
		}

		public Guid GetPageAvatarId(Guid pageId, out DateTime modified)
		{
			return getAvatarId(pageId, out modified, _database.GetPageAvatarWithoutData);
		}

		public Guid GetListAvatarId(Guid listId, out DateTime modified)
		{
			return getAvatarId(listId, out modified, _database.GetListAvatarWithoutData);
		}

		public Guid GetAccountAvatarId(Guid accountId)
		{
			DateTime ignore;
			return getAvatarId(accountId, out ignore, _database.GetAccountAvatarWithoutData);
		}

		public Guid GetPageAvatarId(Guid pageId)
		{
			DateTime ignore;
			return getAvatarId(pageId, out ignore, _database.GetPageAvatarWithoutData);
		}

		public Guid GetListAvatarId(Guid listId)
		{
			DateTime ignore;
			return getAvatarId(listId, out ignore, _database.GetListAvatarWithoutData);
		}

		/// <summary>
		/// Returns a feed's avatar version id from _feedAvatarVersions, loading and caching it from
		/// the owning stream when the feed is not cached.
		/// </summary>
		public Guid GetFeedAvatarId(Guid feedId)
		{
			try
			{
				return _feedAvatarVersions[feedId];
			}
			catch (KeyNotFoundException)
			{

				// On a miss the feed is resolved to its stream and dispatched on runtime type,
				// checked in order: Account, PageSummary, ListSummary, Page, ListDetail.
				var stream = GetStreamByFeed(feedId);
				if (stream is Account)
				{
					Guid versionId = GetAccountAvatarId(((Account)stream).Id);
					// The result is cached with a span of ImageMaxAge minutes; a Guid.Empty result
					// for a stream without avatar is cached the same way.
					_feedAvatarVersions.Set(feedId, versionId, TimeSpan.FromMinutes(PulseConfiguration.Current.ImageMaxAge));
					return versionId;
				}

				if (stream is PageSummary)
				{
					Guid versionId = GetPageAvatarId(((PageSummary)stream).Id);
					_feedAvatarVersions.Set(feedId, versionId, TimeSpan.FromMinutes(PulseConfiguration.Current.ImageMaxAge));
					return versionId;
				}

				if (stream is ListSummary)
				{
					Guid versionId = GetListAvatarId(((ListSummary)stream).Id);
					_feedAvatarVersions.Set(feedId, versionId, TimeSpan.FromMinutes(PulseConfiguration.Current.ImageMaxAge));
					return versionId;
				}

				if (stream is Page)
				{
					Guid versionId = GetPageAvatarId(((Page)stream).Id);
					_feedAvatarVersions.Set(feedId, versionId, TimeSpan.FromMinutes(PulseConfiguration.Current.ImageMaxAge));
					return versionId;
				}

				if (stream is ListDetail)
				{
					Guid versionId = GetListAvatarId(((ListDetail)stream).Id);
					_feedAvatarVersions.Set(feedId, versionId, TimeSpan.FromMinutes(PulseConfiguration.Current.ImageMaxAge));
					return versionId;
				}

				// Any other stream type throws NotSupportedException and leaves nothing in the
				// cache.
				throw new NotSupportedException();


			}
		}

		/// <summary>
		/// Reads the image row without its data; with no row the result is Guid.Empty and modified
		/// stays DateTime.MinValue, otherwise the row's Id and PostedUtc.
		/// </summary>
		private Guid getAvatarId(Guid streamId, out DateTime modified, Func<Guid, ImageRow> get)
		{
			modified = DateTime.MinValue; ;

			var image = get(streamId);
			if (image != null)
			{
				modified = image.PostedUtc;

				return image.Id;
			}

			return Guid.Empty;
		}

		/// <summary>
		/// Maps the feed's entity type to a setter: User and System feeds use the account avatar,
		/// Tag feeds the list avatar, and any other type is treated as a page.
		/// </summary>
		public void SetAvatar(Bitmap image, IFeed feed)
		{
			if (feed.EntityTypeId == DatabaseConstants.EntityTypes.User)
			{
				// The cast assumes GetStreamByFeed returns an Account for this entity type; any
				// other result throws InvalidCastException.
				setAvatar(image, ((Account)GetStreamByFeed(feed)).Id, _database.SetAccountAvatar);
			}
			else if (feed.EntityTypeId == DatabaseConstants.EntityTypes.System)
			{
				setAvatar(image, ((Account)GetStreamByFeed(feed)).Id, _database.SetAccountAvatar);
			}
			else if (feed.EntityTypeId == DatabaseConstants.EntityTypes.Tag)
			{
				setAvatar(image, ((ListSummary)GetStreamByFeed(feed)).Id, _database.SetListAvatar);
			}
			else
			{
				setAvatar(image, ((PageSummary)GetStreamByFeed(feed)).Id, _database.SetPageAvatar);
			}
		}

		/// <summary>
		/// Uses the same entity-type mapping as SetAvatar; any type not matched above falls through
		/// to the page lookup.
		/// </summary>
		public Guid GetAvatarId(IFeed feed, out DateTime modified)
		{

			if (feed.EntityTypeId == DatabaseConstants.EntityTypes.User)
			{
				return getAvatarId(((Account)GetStreamByFeed(feed)).Id, out modified, _database.GetAccountAvatarWithoutData);
			}
			else if (feed.EntityTypeId == DatabaseConstants.EntityTypes.System)
			{
				return getAvatarId(((Account)GetStreamByFeed(feed)).Id, out modified, _database.GetAccountAvatarWithoutData);
			}
			else if (feed.EntityTypeId == DatabaseConstants.EntityTypes.Tag)
			{
				return getAvatarId(((ListSummary)GetStreamByFeed(feed)).Id, out modified, _database.GetListAvatarWithoutData);
			}

			return getAvatarId(((PageSummary)GetStreamByFeed(feed)).Id, out modified, _database.GetPageAvatarWithoutData);
		}

		/// <summary>
		/// Never returns null: a missing image yields the EmptyProfile resource labelled image/png.
		/// </summary>
		public Tuple<string, byte[]> GetImageData(object stream, Guid imageId)
		{
			var image = _database.GetImage(imageId);
			if (image != null)
			{
				return new Tuple<string, byte[]>(image.ContentType, image.Data);
			}

			return new Tuple<string, byte[]>("image/png", Pulse.Resources.Resource.EmptyProfile);
		}

		public Tuple<string, byte[]> GetImageBytes(Guid imageId)
		{
			return getAvatarBytes(imageId, _database.GetImage);
		}

		public Tuple<string, byte[]> GetAccountAvatarBytes(Guid accountId)
		{
			return getAvatarBytes(accountId, _database.GetAccountAvatar);
		}

		public Tuple<string, byte[]> GetPageAvatarBytes(Guid pageId)
		{
			return getAvatarBytes(pageId, _database.GetPageAvatar);
		}

		public Tuple<string, byte[]> GetListAvatarBytes(Guid listId)
		{
			return getAvatarBytes(listId, _database.GetListAvatar);
		}

		/// <summary>
		/// Unlike GetImageData there is no fallback here; a missing image returns null and callers
		/// must check for it.
		/// </summary>
		private Tuple<string, byte[]> getAvatarBytes(Guid streamId, Func<Guid, ImageRow> get)
		{
			var image = get(streamId);
			if (image != null)
			{
				return new Tuple<string, byte[]>(image.ContentType, image.Data);
			}

			return null;
		}

		public FileVersionRow GetFilePart(Guid fileVersionId, Int64 rangeStart, Int64 rangeEnd)
		{
			return _database.GetFileVersionPart(fileVersionId, rangeStart, rangeEnd);
		}

		public List<FileVersionRow> ListFileVersionsToUploadToCdn(Guid activityId)
		{
			return _database.ListFileVersionsToUploadToCdn(activityId);
		}

	    public List<FileVersionRow> ListFileVersionsByfileId(Guid fileId)
	    {
	        return _database.ListFileVersions(fileId);
	    }

		/// <summary>
		/// A version of -1 means use the version of the first row ListFileVersions returns; with no
		/// rows, First throws InvalidOperationException.
		/// </summary>
		public void GetFileInfo(Guid fileId, out string fileName, out string contentType, out long contentLength,
			out Guid fileVersionId, out int currentVersion, int version = -1)
		{
			if (version == -1)
			{
				version = _database.ListFileVersions(fileId).First().Version;
			}

			var fileVersion = _database.GetFileVersion(fileId, version, false);
			if (fileVersion != null)
			{
				fileName = fileVersion.FileName;
				contentType = fileVersion.ContentType;
				fileVersionId = fileVersion.Id;
				contentLength = fileVersion.Length;
				currentVersion = fileVersion.Version;
			}
			else
			{
				fileName = null;
				contentType = null;
				fileVersionId = Guid.Empty;
				contentLength = 0;
				currentVersion = 0;
			}
		}

		/// <summary>
		/// Version -1 reads the file row itself, any other value reads that specific version; a
		/// miss sets both outs to null and returns null.
		/// </summary>
		public Stream GetFile(Guid fileId, out string fileName, out string contentType, int version = -1)
		{
			if (version == -1)
			{
				var file = _database.GetFile(fileId);
				if (file != null)
				{
					fileName = file.FileName;
					contentType = file.ContentType;
					// The stream wraps the row's byte array read-only, so writes by the caller
					// throw NotSupportedException.
					return new MemoryStream(file.Data, false);
				}
				else
				{
					fileName = null;
					contentType = null;
					return null;
				}
			}
			else
			{
				var fileVersion = _database.GetFileVersion(fileId, version, true);
				if (fileVersion != null)
				{
					fileName = fileVersion.FileName;
					contentType = fileVersion.ContentType;
					return new MemoryStream(fileVersion.Data, false);
				}
				else
				{
					fileName = null;
					contentType = null;
					return null;
				}
			}
		}

		/// <summary>
		/// Copies the whole input into memory in 1024-byte reads until Read returns 0, then stores
		/// it as a single file row owned by the current account.
		/// </summary>
		public Guid CreateFile(Stream data, string fileName, string contentType)
		{
			using (var stream = new MemoryStream())
			{

				byte[] buffer = new byte[1024];

				int bytesRead;
				while ((bytesRead = data.Read(buffer, 0, buffer.Length)) != 0)
				{
					stream.Write(buffer, 0, bytesRead);
				}
				var fileRow = new FileRow(Guid.NewGuid(), fileName, contentType, PulseContext.Current.SecurityContext.Account.Id, stream.ToArray(), null);
				_database.CreateFile(fileRow);

				return fileRow.Id;
			}
		}

		/// <summary>
		/// Stores a video in 100 KB (102400-byte) pieces: the first read creates the row with the
		/// Video_Original file type, later reads are appended to it.
		/// </summary>
		public Guid CreateVideo(Stream data, string fileName, string contentType)
		{
			const int chunkSize = 102400; //100k

			var buffer = new byte[chunkSize];

			bool firstChunk = true;

			var videoRow = new VideoRow(Guid.NewGuid(), fileName, contentType, 0, PulseContext.Current.SecurityContext.Account.Id, 
				"Video_Original", null);

			int bytesRead;
			// For example, 250000 bytes arrive as 102400 (create), 102400 (append), then 45200
			// (append); an empty stream never enters the loop, so no row is written but the new id
			// is still returned.
			while ((bytesRead = data.Read(buffer, 0, buffer.Length)) != 0)
			{
				// A short final read is copied out with Take so only the bytes actually read are
				// stored.
				byte[] chunk = bytesRead == buffer.Length ? buffer : buffer.Take(bytesRead).ToArray();

				if (firstChunk)
				{
					videoRow.Data = chunk;
					_database.CreateVideo(videoRow);
					firstChunk = false;
				}
				else
				{
					_database.AppendVideoStream(videoRow.Id, videoRow.FileType, chunk);
				}
			}

			return videoRow.Id;

		}

		/// <summary>
		/// Same chunked pattern with 5 MiB (5242880-byte) reads, creating the version row from the
		/// first chunk under the given file type.
		/// </summary>
		public Guid CreateVideoVersion(Stream data, Guid fileId, string fileType, string fileName, Guid createdBy)
		{
			const int chunkSize = 5242880; //5M

			var buffer = new byte[chunkSize];

			bool firstChunk = true;

			var videoRow = new VideoRow(fileId, fileName, string.Empty, null, createdBy, fileType, null);
			int bytesRead;

			
			
			while ((bytesRead = data.Read(buffer, 0, buffer.Length)) != 0)
			{
				byte[] chunk = bytesRead == buffer.Length ? buffer : buffer.Take(bytesRead).ToArray();

				if (firstChunk)
				{
					videoRow.Data = chunk;
					_database.CreateVideoVersion(videoRow);
					firstChunk = false;
				}
				else
				{
					_database.AppendVideoStream(videoRow.Id, videoRow.FileType, chunk);
				}
			}

			return videoRow.Id;

		}

		/// <summary>
		/// Replaces existing video data: the first chunk goes through UpdateVideoData and the rest
		/// are appended; an empty stream makes no database call.
		/// </summary>
		public void UpdateVideoData(Stream data, Guid fileId, string fileType, string fileName)
		{
			const int chunkSize = 5242880; //5M

			var buffer = new byte[chunkSize];

			bool firstChunk = true;

			int bytesRead;

			while ((bytesRead = data.Read(buffer, 0, buffer.Length)) != 0)
			{
				byte[] chunk = bytesRead == buffer.Length ? buffer : buffer.Take(bytesRead).ToArray();

				if (firstChunk)
				{
					_database.UpdateVideoData(fileId, fileType, fileName, chunk);
					firstChunk = false;
				}
				else
				{
					_database.AppendVideoStream(fileId, fileType, chunk);
				}
			}

		}
		
		public Guid? GetVideoIdByActivityId(Guid activityId)
		{
			return _database.GetVideoIdByActivityId(activityId);
		}

		public List<Guid> GetActivityIdsByVideoId(Guid fileId)
		{
			return _database.GetActivityIdsByVideoId(fileId);
		}

		public void UpdateVideoThumbImageId(Guid fileId, Guid imageId)
		{
			_database.UpdateVideoThumbImageId(fileId, imageId);
		}

		public void UpdateFileDataCdnInfo(Guid fileVersionId, Guid cdnId, string cdnContentKey)
		{
			_database.UpdateFileDataCdnInfo(fileVersionId, cdnId, cdnContentKey);
		}

		/// <summary>
		/// The enum is stored as its integer value, so reordering FileProcessingStatusType members
		/// changes what is written.
		/// </summary>
		public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId,  FileProcessingStatusType fileProcessingStatusType, string processingStatusText = null)
		{
			_database.UpdateFileProcessingStatus(fileId, fileVersionId, (int)fileProcessingStatusType, processingStatusText);
		}

		#endregion

		public Guid CreateImage(byte[] data)
		{
			return CreateImage(data, PulseContext.Current.SecurityContext.Account.Id);
		}

		/// <summary>
		/// SaveImage re-encodes the bytes and reports the resulting content type, which picks the
		/// stored file extension and type.
		/// </summary>
		public Guid CreateImage(byte[] data, Guid createdBy)
		{
			string contentType;

	        const string mode = "auto";

			data = ImageUtility.SaveImage(data, out contentType, 0, 0, mode, false);

			if (contentType == "image/png")
			{
				Guid imageId = Guid.NewGuid();

				// The stored file name is a second fresh Guid plus extension, distinct from the
				// returned image id.
				var imageRow = new ImageRow(imageId, string.Concat(Guid.NewGuid(), ".png"), "image/png", createdBy, data,
	                false);

				_database.CreateImage(imageRow);

				return imageId;
			}

			if (contentType == "image/jpeg")
			{
				Guid imageId = Guid.NewGuid();

				var imageRow = new ImageRow(imageId, string.Concat(Guid.NewGuid(), ".jpeg"), "image/jpeg", createdBy, data, 
	                false);

				_database.CreateImage(imageRow);

				return imageId;
			}

			// Any content type other than PNG or JPEG is stored labelled as image/jpeg with a
			// .jpeg name.
			var imageId1 = Guid.NewGuid();

			var imageRow1 = new ImageRow(imageId1, string.Concat(Guid.NewGuid(), ".jpeg"), "image/jpeg", createdBy, data, false);

			_database.CreateImage(imageRow1);

			return imageId1;
		}

		/// <summary>
		/// Resolves the stream by id, then defers to the object overload for loading the image.
		/// </summary>
		public Bitmap GetImage(Guid streamId, Guid imageId)
		{
			var stream = GetStream(streamId);

			return GetImage(stream, imageId);
		}

		public Bitmap GetImage(object stream, Guid imageId)
		{

			var image = _database.GetImage(imageId);

			if (image != null)
			{
				// The stream stays open for the lifetime of the bitmap, as GDI+ requires.
				var stream1 = new MemoryStream(image.Data, true);
				return new Bitmap(stream1);
			}

			// A missing image yields a bitmap of the EmptyProfile resource instead of null; the
			// caller owns and should dispose the returned Bitmap.
			var stream2 = new MemoryStream(Resources.Resource.EmptyProfile, true);
			return new Bitmap(stream2);

		}


	    /// <summary>
	    /// Gets the Video Data for the props entered.  Factors in the range if provided.
	    /// </summary>
	    public VideoRow GetVideo(Guid videoId, long? rangeStart, long? rangeEnd, string fileType = null)
	    {
	        // The range and file type are forwarded as given; a null row is turned into
	        // NotFoundPulseException below.
	        var video = _database.GetVideo(videoId, rangeStart, rangeEnd, fileType);

	        if (video != null)
	            return video;

	        throw new NotFoundPulseException("Video cannot be found");
	    }

	    /// <summary>
	    /// Gets the minimal file data.  Just gets the file row to see if it exists.
	    /// </summary>
	    public FileVersionRow GetFileCdnInfo(Guid fileId, int? version = null)
	    {
	        // A null row from the database becomes NotFoundPulseException, so callers never
	        // receive null.
	        var fileDataRow = _database.GetFileCdnInfo(fileId, version);

	        if (fileDataRow != null)
	            return fileDataRow;

	        throw new NotFoundPulseException("File cannot be found");
	    }

	    /// <summary>
	    /// Returns the list with this name, creating it when the name lookup finds none.
	    /// </summary>
	    public ListSummary CreateOrGetList(string name)
	    {
	        ListSummary list = GetListSummaryByName(name);

	        if (list == null)
	        {
	            // The lookup runs outside the transaction; creation and the access grant run
	            // together inside it.
	            Retry.SnapshotTransaction(() =>
	            {

	                list = CreateList(name,
	                                   null,
	                                   new List<Guid>(),
	                                   new List<string>(),
	                                   new List<Activity>());

	                // The new list grants the AllUsers group Owner access, replacing whatever
	                // access CreateList set up.
	                UpdateAccess(list, new Access(new List<PrincipalAccess>() {
	                    new PrincipalAccess(_accountStore.GetGroup(DatabaseConstants.GroupIds.AllUsers), AccessLevel.Owner)}));

	            });
	        }
	        return list;
	    }
	}
}
