/*
 * Holds only the id, name and type of a feed view, without its feed list.
 */
using System;

namespace Pulse
   {
   public class FeedViewSummary
      {
      public FeedViewSummary() {}

      public FeedViewSummary(Guid id, string name, FeedViewType type)
         {
         this.Id = id;
         this.Name = name;
         this.Type = type;
         }

      public Guid Id { get; set; }
      public string Name { get; set; }
      public FeedViewType Type { get; set; }
      }
   }
