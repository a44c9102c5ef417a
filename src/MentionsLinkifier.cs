/*
 * Rewrites mention markers in a text by handing each resolved mention to a caller-supplied format
 * function, leaving unresolved ones unchanged. Linkify makes two regex passes. The first resolves
 * plain @name mentions through linked account names, and the second resolves bracketed
 * [pulse.context:id] markers to people, files or pages. Person lookups from both passes share one
 * static cache, with each entry kept for ten minutes. GetReplacements only records where markers
 * sit, giving bracketed markers precedence over overlapping @mentions.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Pulse.Data;
using Pulse.Text;

namespace Pulse
{
    public static class MentionsLinkifier
    {
        private static readonly Regex _mentionsRegex = new Regex(@"@([^\s&<']*[^\s^\p{P}<]+)");
        /// <summary>
        /// Group 1 is the context, which starts with "pulse." and runs to the first colon; group 2
        /// is everything up to the closing bracket. For example, "[pulse.page:abc]" gives
        /// "pulse.page" and "abc".
        /// </summary>
        private static readonly Regex _newMentionsRegex = new Regex(@"\[(pulse\.[^:]*):([^\]]*)\]");

        /// <summary>
        /// Keys carry either the "AccountProvider/Name:" prefix or the bracket context, and every
        /// context starts with "pulse.", so the two kinds of lookup do not share keys.
        /// </summary>
        private static Cache<string, Account> _accountsByExternalSystem = new Cache<string, Account>();

        public static string Linkify(string text, Func<string, object, string> format)
        {
            // '@mention' replacement
            text = _mentionsRegex.Replace(text, m =>
            {
                var accountId = m.Groups[1].ToString();
                var accountKey = "AccountProvider/Name:" + accountId;

                Account account;
                try
                {
                    // A cache miss shows up as a KeyNotFoundException from the indexer. The lookup
                    // result, null included, is then stored for ten minutes.
                    account = _accountsByExternalSystem[accountKey];
                }
                catch (KeyNotFoundException)
                {
                    account = Backend.Current.Accounts.GetLinkedAccount("AccountProvider/Name", accountId, DatabaseConstants.AuthenticationProviders.Any);
                    _accountsByExternalSystem.Set(accountKey, account, TimeSpan.FromMinutes(10));
                }

                if (account != null)
                {
                    // This pass hands format the bare name without the '@', whereas the bracket
                    // pass hands it the whole matched marker.
                    return format(accountId, account);
                }

                return m.ToString();
            });

            // '[pulse.context:id]' replacement
            text = _newMentionsRegex.Replace(text, m =>
            {
                var context = m.Groups[1].ToString();
                var id = m.Groups[2].ToString();

                var key = context + ":" + id;

                try
                {
                    // Only person lookups are cached; file and page lookups go to the backend for
                    // every match.
                    if (context == "pulse.person")
                    {
                        Account account;
                        try
                        {
                            account = _accountsByExternalSystem[key];
                        }
                        catch (KeyNotFoundException)
                        {
                            account = null;
                            Guid accountId;
                            // A GUID id is tried first as a feed id and then as an account id. Any
                            // other id is tried as an email address and then as a linked account
                            // name.
                            if (Guid.TryParse(id, out accountId))
                            {
                                account = Backend.Current.Accounts.GetAccountByFeed(accountId);
                                if (account == null)
                                {
                                    account = Backend.Current.Accounts.GetAccount(accountId, true);
                                }
                            }
                            else
                            {
                                account = Backend.Current.Accounts.GetAccountByEmail(id);
                                if (account == null)
                                {
                                    account = Backend.Current.Accounts.GetLinkedAccount("AccountProvider/Name", id, DatabaseConstants.AuthenticationProviders.Any);
                                }
                            }
                            _accountsByExternalSystem.Set(key, account, TimeSpan.FromMinutes(10));
                        }

                        if (account != null)
                        {
                            return format(m.Value, account);
                        }
                        return m.ToString();
                    }
                    else if (context == "pulse.file")
                    {
                        // new Guid throws FormatException on a malformed id; the outer catch turns
                        // that, like any other failure, into the unchanged marker.
                        var fileGuid = new Guid(id);
                        // The as cast makes an activity of another type count as not found.
                        var file = Backend.Current.Activities.GetSingleActivity(fileGuid, true, true) as ShareFileActivity;
                        if (file != null)
                        {
                            return format(m.Value, file);
                        }
                        return m.ToString();
                    }
                    else if (context == "pulse.page")
                    {
                        var pageId = new Guid(id);
                        var page = Backend.Current.Feeds.GetPageByFeedId(pageId, true);
                        if (page == null)
                        {
                            page = Backend.Current.Feeds.GetPage(pageId, true);
                        }
                        if (page != null)
                        {
                            return format(m.Value, page);
                        }
                        return m.ToString();
                    }
                    else if (context == "pulse.external")
                    {
                        var page = Backend.Current.Feeds.GetPageByExternalKey(id);
                        if (page != null)
                        {
                            return format(m.Value, page);
                        }
                        return m.ToString();
                    }
                    else
                    {
                        return m.Value;
                    }
                }
                catch (Exception)
                {
                    return m.Value;
                }
            });
            return text;
        }

        public static void GetReplacements(string text, ref List<WordReplacement> replacements)
        {
            var newMentions = _newMentionsRegex.Matches(text);
            foreach (Match m in newMentions)
            {
                // Bracketed markers are added first and unconditionally, so the overlap checks
                // below favour them over @mentions.
                replacements.Add(new WordReplacement(m.Index, m.Length, m.Value, ReplacementType.MentionsLink));
            }
            var textMentions = _mentionsRegex.Matches(text);
            foreach (Match m in textMentions)
            {
                bool match = false;
                foreach (var replacement in replacements)
                {
                    // Skips the @mention if its end lies between a recorded replacement's Index
                    // and UpperBound, or if it starts at or before that UpperBound and ends at or
                    // after it. Entries passed in by the caller and @mentions added earlier in
                    // this loop are checked as well.
                    if (m.Index + m.Length >= replacement.Index && m.Index + m.Length <= replacement.UpperBound)
                    {
                        match = true;
                        break;
                    }
                    if (m.Index <= replacement.UpperBound && m.Index + m.Length >= replacement.UpperBound)
                    {
                        match = true;
                        break;
                    }
                }

                if (!match)
                {
                    replacements.Add(new WordReplacement(m.Index, m.Length, m.Value, ReplacementType.MentionsLink));
                }
            }
        }
    }
}
