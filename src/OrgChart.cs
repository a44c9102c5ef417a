/*
 * Models an org chart as a tree of items, each holding an account, its manager and its direct
 * reports. The direct-reports collection keeps each child's Manager link in step with membership.
 * Adding or replacing a child sets its Manager to the owning item, and removing or clearing sets
 * it to null.
 */
using System.Collections.Generic;
using System.Web;
using System.Collections.ObjectModel;

namespace Pulse
{
    public class OrgChart
    {
        public OrgChart() { }

        public OrgChart(OrgChartItem head)
        {
            Head = head;
        }

        public OrgChartItem Head { get; set; }
    }

    public class OrgChartItem
    {
        OrgChartItemCollection _directReports;

        public OrgChartItem()
        {
            _directReports = new OrgChartItemCollection(this);
        }

        public OrgChartItem(Account account)
            : this()
        {
            Account = account;
        }

        public OrgChartItem Manager { get; set; }

        public Account Account { get; set; }

        public ICollection<OrgChartItem> DirectReports { get { return _directReports; } }
    }

    public class OrgChartItemCollection : Collection<OrgChartItem>
    {
        OrgChartItem _parent;
        public OrgChartItemCollection(OrgChartItem parent)
        {
            _parent = parent;
        }

        public OrgChartItem Parent { get { return _parent; } }

        protected override void InsertItem(int index, OrgChartItem item)
        {
            base.InsertItem(index, item);
            item.Manager = Parent;
        }

        protected override void RemoveItem(int index)
        {
            // The item is read before removal because afterwards the index no longer refers to it.
            var item = this[index];
            base.RemoveItem(index);
            item.Manager = null;
        }

        protected override void SetItem(int index, OrgChartItem item)
        {
            base.SetItem(index, item);
            item.Manager = Parent;
        }

        protected override void ClearItems()
        {
            // Managers are cleared before the base call, because after that call the collection is
            // empty and there is nothing left to walk.
            foreach (var item in this)
            {
                item.Manager = null;
            }
            base.ClearItems();
        }
    }
}
