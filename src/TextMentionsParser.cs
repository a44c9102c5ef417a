/*
 * Finds @name and [pulse.context:id] mentions in text and resolves mention strings to user
 * accounts, pages or shared-file activities through the stores passed in. The two regexes match
 * the same shapes as the linkifier's. GetMentions reports every match from both, and each static
 * Get method takes one matched string and chooses a lookup by its prefix.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Pulse.Data;

namespace Pulse
{
    public class TextMentionsParser : MentionsParser
    {
        private static readonly Regex _mentionsRegex = new Regex(@"@([^\s&<']*[^\s^\p{P}<]+)");
        private static readonly Regex _newMentionsRegex = new Regex(@"\[(pulse\.[^:]*):([^\]]*)\]");

        public override IEnumerable<Mention> GetMentions(string text)
        {
            foreach (Match m in _mentionsRegex.Matches(text))
            {
                yield return new Mention(m.Index, m.Length, m.Value);
            }
            foreach (Match m in _newMentionsRegex.Matches(text))
            {
                yield return new Mention(m.Index, m.Length, m.Value);
            }
        }

        /// <summary>
        /// Passes each matched string to get, with its '@' or brackets included, and drops null
        /// results. For a non-nullable value type the null test never fails, so every result is
        /// kept.
        /// </summary>
        public override IEnumerable<T> GetMentions<T>(string text, Func<string, T> get)
        {
            foreach (Match m in _mentionsRegex.Matches(text))
            {
                T result = get(m.Value);
                if (result != null)
                {
                    yield return result;
                }
            }
            foreach (Match m in _newMentionsRegex.Matches(text))
            {
                T result = get(m.Value);
                if (result != null)
                {
                    yield return result;
                }
            }
        }


        public static UserAccount GetUserAccount(string mentionText, AccountStore accountStore, bool ignoreDeleted = false)
        {
            if (mentionText.StartsWith("[pulse.person:", StringComparison.InvariantCultureIgnoreCase))
            {
                // Splitting "[pulse.person:abc]" on '[', ':' and ']' gives "", "pulse.person",
                // "abc" and "", so index 2 is the id, cut off at any further colon.
                var id = mentionText.Split(new char[] { '[', ':', ']' })[2];
                Guid accountId;
                // A GUID id is tried as a feed id and then as an account id. A result that is not
                // a UserAccount becomes null through the as cast.
                if (Guid.TryParse(id, out accountId))
                {
                    var user = accountStore.GetAccountByFeed(accountId) as UserAccount;
                    if (user == null)
                    {
                        user = accountStore.GetAccount(accountId, true) as UserAccount;
                    }
                    return user;
                }
                else
                {
                    // Try Email
                    var user = accountStore.GetAccountByEmail(id);
                    if (user == null)
                    {
                        user = accountStore.GetLinkedAccount("AccountProvider/Name", id, DatabaseConstants.AuthenticationProviders.Any) as UserAccount;
                    }
                    return user;
                }
            }
            else if (mentionText.StartsWith("@"))
            {
                // Support @mentions
                return accountStore.GetLinkedAccount("AccountProvider/Name", mentionText.TrimStart(new char[] { '@' }), DatabaseConstants.AuthenticationProviders.Any) as UserAccount;
            }
            return null;
        }

        public static Page GetPage(string mentionText, FeedStore feedStore, bool ignoreDeleted = false)
        {
            if (mentionText.StartsWith("[pulse.page:", StringComparison.InvariantCultureIgnoreCase))
            {
                var id = mentionText.Split(new char[] { '[', ':', ']' })[2];
                Guid pageId;
                if (Guid.TryParse(id, out pageId))
                {
                    // Here ignoreDeleted is passed through to both lookups; the id is tried as a
                    // feed id first and then as a page id.
                    var page = feedStore.GetPageByFeedId(pageId, ignoreDeleted);
                    if (page == null)
                    {
                        page = feedStore.GetPage(pageId, ignoreDeleted);
                    }
                    return page;
                }
            }
            else if (mentionText.StartsWith("[pulse.external:", StringComparison.InvariantCultureIgnoreCase))
            {
                var id = mentionText.Split(new char[] { '[', ':', ']' })[2];
                return feedStore.GetPageByExternalKey(id);
            }
            return null;
        }

        public static ShareFileActivity GetShareFileActivity(string mentionText, ActivityStore activityStore, bool ignoreDeleted = false)
        {
            if (mentionText.StartsWith("[pulse.file:", StringComparison.InvariantCultureIgnoreCase))
            {
                var id = mentionText.Split(new char[] { '[', ':', ']' })[2];
                Guid activityId;
                if (Guid.TryParse(id, out activityId))
                {
                    // With a direct cast, null passes through but an activity of another type
                    // throws InvalidCastException. This call passes true as the second argument.
                    return (ShareFileActivity)activityStore.GetSingleActivity(activityId, true, ignoreDeleted);
                }
            }
            return null;
        }
    }
}
