/*
 * Suggests up to four lists the account does not subscribe to, preferring the lists that hold the
 * most activities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        public List<ListRow> ListListSuggestionsForQuestions(Guid accountId)
        {
            var allLists = Lists.FindAll().OrderByDescending(x => getListActivityIds(x).Count());
            var accountDoc = getAccountDoc(accountId);
            var subscriptionDocs = getAccountListSubscriptions(accountDoc);

            // Subscriptions are matched to lists by listId, and the ordering runs in memory over
            // every list.
            return allLists.Where(x => !subscriptionDocs.Any(y => y["listId"].AsGuid == x["listId"].AsGuid)).Take(4).Select(z => getListRow(z)).ToList();
        }
    }
}
