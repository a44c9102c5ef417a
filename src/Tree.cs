/*
 * Builds generic trees whose nodes can only be created through Tree.CreateNode, so each node
 * records its owning tree. Each node's Children collection keeps Parent in step: inserting sets it
 * to the owning node, while removing, clearing or replacing resets the old node's Parent to null.
 * Root is a plain property and is not linked to any node's Parent.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;

namespace Pulse
{
    public class Tree<T>
    {
        public Tree()
        {
        }

        public Tree(TreeNode<T> root)
        {
            Root = root;
        }

        public TreeNode<T> Root { get; set; }

        public TreeNode<T> CreateNode(T value)
        {
            return new TreeNode<T>(this, value);
        }

        public TreeNode<T> CreateNode()
        {
            return new TreeNode<T>(this);
        }
    }
    public class TreeNode<T>
    {
        internal TreeNode(Tree<T> tree)
        {
            Children = new TreeNodes<T>(this);
            Tree = tree;
        }
        internal TreeNode(Tree<T> tree, T value)
            : this(tree)
        {
            Value = value;
        }

        public Tree<T> Tree { get; private set; }

        public TreeNode<T> Parent { get; internal set; }

        public T Value { get; set; }

        public TreeNodes<T> Children { get; private set; }
    }
    public class TreeNodes<T> : Collection<TreeNode<T>>
    {
        private TreeNode<T> _node;

        public TreeNodes(TreeNode<T> node)
        {
            _node = node;
        }

        protected override void InsertItem(int index, TreeNode<T> item)
        {
            base.InsertItem(index, item);
            
            item.Parent = _node;
        }

        protected override void RemoveItem(int index)
        {
            // Parent is cleared before removal because afterwards this index points at a different
            // item.
            base[index].Parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var node in this)
                node.Parent = null;

            base.ClearItems();
        }

        protected override void SetItem(int index, TreeNode<T> item)
        {
            // Replacing by index accepts only a node from the same tree and throws
            // InvalidOperationException otherwise.
            if (item.Tree != _node.Tree)
                throw new InvalidOperationException();

            base[index].Parent = null;

            base.SetItem(index, item);
            
            item.Parent = _node;
        }
    }
}
