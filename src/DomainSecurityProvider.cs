/*
 * Base class for providers that decide how much access a user has to an item identified by URL,
 * external key and entity type. Validate and GetAccess wrap the subclass hooks OnValidate and
 * OnGetAccess, turning validation failures into ValidationPulseException and access failures into
 * a logged AccessLevel.None. System accounts skip the hooks and get Owner. Results are kept for 15
 * minutes in a cache shared by every provider instance and subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    public abstract class DomainSecurityProvider
    {
        /// <summary>
        /// Static, so all providers share it; the provider Id at the start of each key keeps their
        /// entries apart.
        /// </summary>
        static Cache<string, AccessLevel> _cache = new Cache<string, AccessLevel>(CacheMode.AbsoluteTime, 10000);

        public Guid Id {get;set;}
        public string Name { get; set; }

        public DomainSecurityProvider()
        {
        }

        public DomainSecurityProvider(Guid id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public void Validate()
        {
            try
            {
                OnValidate();
            }
            catch (Exception ex)
            {
                throw new ValidationPulseException("Domain security provider is invalid.", ex);
            }
        }

        /// <summary>
        /// Passes when the level from GetAccess is less than or equal to the requested one in
        /// AccessLevel's order; system accounts pass without a lookup.
        /// </summary>
        public bool CanAccess(AccessLevel accessLevel, Account user, string url, string externalKey, Guid entityTypeId, AccountStore accountStore, FeedStore feedStore)
        {
            if (user is SystemAccount)
            {
                //Systems cannot be restricted access
                return true;
            }
            else
            {
                return GetAccess(user, url, externalKey, entityTypeId, accountStore, feedStore) <= accessLevel;
            }
        }

        public AccessLevel GetAccess(Account user, string url, string externalKey, Guid entityTypeId, AccountStore accountStore, FeedStore feedStore)
        {
            if (user is SystemAccount)
            {
                //Systems cannot be restricted access
                return AccessLevel.Owner;
            }
            else
            {
                //try to find the access in the cache
                string key = Id + ":" + entityTypeId + ":" + user.Id + ":" + externalKey + ":" + url;
                // The key joins provider id, entity type, user, external key and URL with colons,
                // so one user gets a separate entry per item; a miss surfaces as
                // KeyNotFoundException and falls through to the lookup.
                try
                {
                    return _cache[key];
                }
                catch (KeyNotFoundException)
                {
                }

                AccessLevel result = AccessLevel.None;
                try
                {
                    // A user that is neither a SystemAccount nor a UserAccount fails this cast;
                    // the catch below turns that, like any provider error, into None.
                    result = OnGetAccess((UserAccount)user, url, externalKey, entityTypeId, accountStore, feedStore);
                }
                catch (Exception ex)
                {
                    Diag.Utility.Trace(System.Diagnostics.TraceEventType.Error, 102, null, null, "Exception from domain security provider '{0}' while checking '{1}' access to '{2}'.  External Key: {3}.  Details: {4}", Name, user.DisplayName, url, externalKey, ex.ToString());
                }

                // Failures are cached too, so a None caused by an exception holds for the full 15
                // minutes.
                _cache.Set(key, result, TimeSpan.FromMinutes(15));
                return result;
            }
        }

        protected abstract void OnValidate();
        protected abstract AccessLevel OnGetAccess(UserAccount user, string url, string externalKey, Guid entityTypeId, AccountStore accountStore, FeedStore feedStore);
    }
}
