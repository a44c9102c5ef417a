/*
 * Holds a named, typed feed view and the list of feed filters it includes.
 */
using System;
using System.Collections.Generic;

namespace Pulse
{
   public class FeedView
   {
      List<IFeedFilter> _feeds = new List<IFeedFilter>();

      public FeedView() {}

      public FeedView(Guid id, string name, FeedViewType type)
      {
         this.Id = id;
         this.Name = name;
         this.Type = type;
      }

      public Guid Id { get; set; }
      public string Name { get; set; }
      public FeedViewType Type { get; set; }
      /// <summary>
      /// The list is created with the object and has no setter, so callers change membership by
      /// adding to or removing from this list.
      /// </summary>
      public List<IFeedFilter> Feeds { get { return _feeds; } }
   }
}
