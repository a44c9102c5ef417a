/*
 * Bundles a page row with its follower and update counts so one query result can carry all three
 * together.
 */
namespace Pulse.Data
{
    public class PageQueryRow
    {
        public PageRow PageRow { get; set; }
        public int Followers { get; set; }
        public int Updates { get; set; }

        public PageQueryRow(PageRow pageRow, int followers, int updates)
        {
            this.PageRow = pageRow;
            this.Followers = followers;
            this.Updates = updates;
        }
    }
}
