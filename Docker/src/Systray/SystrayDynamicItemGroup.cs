using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using Docker.Core;

namespace Docker.Systray
{
    /// <summary>
    /// Systray icons can be added and removed at any time, but always in a
    /// contiguous group.
    /// 
    /// This type is used to mark a contiguous group of systray items so
    /// that it will be easy to remove all or part, and insert new items as
    /// well.
    /// 
    /// Other, non managed events may still happen, I.E. the menu may be
    /// disposed at any time by the framework.
    /// </summary>
    public class SystrayDynamicItemGroup
    {
        /// <summary>
        /// The group starts at the owner's item count at construction, i.e. after the items present
        /// then. Items inserted before that index later shift the group, but this index does not
        /// follow them.
        /// </summary>
        public SystrayDynamicItemGroup(ToolStripItemCollection owner)
        {
            _firstIndex = owner.Count;
            _owner = owner;
        }

        /// <summary>
        /// Add a menu item with label.
        /// </summary>
        /// <param name="onClick">Optional action to be called when the item
        /// is clicked.</param>
        /// <returns>The item</returns>
        public ToolStripMenuItem AddItem(string label, Action onClick = null)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(label);

            if (onClick != null)
            {
                item.Click += (_, __) =>
                {
                    try
                    {
                        onClick();
                    }
                    catch (Exception e)
                    {
                        // Only the message of the original exception is carried over, e.g. "Failed
                        // executing Quit: ...".
                        throw new DockerException("Failed executing " + item.Text + ": " + e.Message);
                    }
                };
            }

            // Items keep their add order. The third item of a group starting at 4 goes to index 6.
            _owner.Insert(_firstIndex + _itemCount++, item);
            return item;
        }

        /// <summary>
        /// Add a new menu item, which may be slow to populate, therefore
        /// asynchronous.
        /// </summary>
        public ToolStripMenuItem AddAsyncItem(string label, Func<ToolStripMenuItem, Task> populate)
        {
            var item = new ToolStripMenuItem(label);
            _owner.Insert(_firstIndex + _itemCount++, item);
            // populate is queued on the calling thread's dispatcher at Input priority, so the item
            // is returned and inserted before populate runs.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(async () =>
            {
                await populate(item);
            }));
            return item;
        }

        /// <summary>
        /// Clear all the items previously belonging to the group, regardless
        /// if they are still present or not.
        /// </summary>
        public void Clear()
        {
            // Stops early if the owner has shrunk below the group's start, e.g. when the framework
            // has already removed the items.
            while (_itemCount > 0 && _owner.Count > _firstIndex)
            {
                // Always removes at the start, because each removal shifts the next item down to
                // that index.
                _owner.RemoveAt(_firstIndex);
                _itemCount--;
            }
        }

        /// <summary>
        /// The index in the group that belongs to the first item.  It
        /// is initally allocate on construction, meaning a new group
        /// will by default be placed at the end.
        /// 
        /// The index is subject to change if the items preceeding it
        /// are updated.
        /// </summary>
        private readonly int _firstIndex;
        private readonly ToolStripItemCollection _owner;

        /// <summary>
        /// Number of items that have currently be inserted
        /// </summary>
        private int _itemCount;
    }
}
