// Stand-in of the host's WPF tree (ABB.Robotics.RobotStudio.UI): nodes with tri-state check boxes, a
// model that reports every node's property changes, and a tree view that shows the model.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace ABB.Robotics.RobotStudio.UI
{
    /// <summary>
    /// The group, with its caption and order, that a node is listed under.
    /// </summary>
    public class WpfTreeHeader
    {
        public WpfTreeHeader(string text, int order, ImageSource image)
        {
            Text = text;
            Order = order;
            Image = image;
        }

        public string Text { get; }
        public int Order { get; }
        public ImageSource Image { get; }
    }

    /// <summary>
    /// The children of a node; adding a node makes the owner its parent.
    /// </summary>
    public class WpfTreeNodeCollection : ObservableCollection<WpfTreeNode>
    {
        readonly WpfTreeNode _owner;

        internal WpfTreeNodeCollection(WpfTreeNode owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, WpfTreeNode item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                item.Parent = null;
            base.ClearItems();
        }
    }

    public class WpfTreeNode : INotifyPropertyChanged
    {
        bool? _isExpanded;

        public WpfTreeNode()
        {
            Children = new WpfTreeNodeCollection(this);
        }

        public WpfTreeNodeCollection Children { get; }
        public WpfTreeNode Parent { get; internal set; }
        internal WpfTreeModel Model { get; set; }

        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public WpfTreeHeader Header { get; set; }
        public bool StartExpanded { get; set; }

        public bool IsExpanded
        {
            get { return _isExpanded ?? StartExpanded; }
            set
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged, and NodePropertyChanged of the model whose root this node is under.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            var e = new PropertyChangedEventArgs(propertyName);
            PropertyChanged?.Invoke(this, e);
            var root = this;
            while (root.Parent != null)
                root = root.Parent;
            root.Model?.OnNodePropertyChanged(this, e);
        }

        /// <summary>
        /// The nodes below this one, depth first, of type T and passing the filter.
        /// </summary>
        public IEnumerable<T> Descendants<T>(Func<T, bool> filter = null) where T : WpfTreeNode
        {
            return Children.Descendants<WpfTreeNode>(n => n.Children).OfType<T>().Where(n => filter == null || filter(n));
        }
    }

    public static class WpfTreeExtensions
    {
        /// <summary>
        /// The items and, depth first, everything below them as given by children.
        /// </summary>
        public static IEnumerable<T> Descendants<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> children)
        {
            foreach (var item in items.ToList())
            {
                yield return item;
                foreach (var below in children(item).Descendants(children))
                    yield return below;
            }
        }
    }

    public class WpfCheckedTreeNode : WpfTreeNode
    {
        bool? _isChecked = true;
        bool _checkBoxEnabled = true;

        public Visibility CheckBoxVisibility { get; set; }

        public bool CheckBoxEnabled
        {
            get { return _checkBoxEnabled; }
            set
            {
                _checkBoxEnabled = value;
                OnPropertyChanged("CheckBoxEnabled");
            }
        }

        /// <summary>
        /// True, false, or null when the children disagree. Setting it checks or unchecks the
        /// children and updates the parent.
        /// </summary>
        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetCheckState(value, true, true); }
        }

        public void SetCheckState(bool? value, bool updateParent, bool updateChildren)
        {
            if (_isChecked == value)
                return;
            _isChecked = value;
            OnPropertyChanged("IsChecked");
            if (updateChildren && value.HasValue)
            {
                foreach (var child in Children.OfType<WpfCheckedTreeNode>())
                    child.ParentChecked(value.Value);
            }
            if (updateParent)
                (Parent as WpfCheckedTreeNode)?.ChildChecked();
        }

        protected virtual void ParentChecked(bool check)
        {
            SetCheckState(check, false, true);
        }

        protected virtual void ChildChecked()
        {
            var states = Children.OfType<WpfCheckedTreeNode>().Select(c => c.IsChecked).Distinct().ToList();
            SetCheckState(states.Count == 1 ? states[0] : null, true, false);
        }
    }

    public class WpfTreeModel
    {
        public WpfTreeModel()
        {
            Root = new WpfTreeNode { Model = this };
        }

        public WpfTreeNode Root { get; }

        public event PropertyChangedEventHandler NodePropertyChanged;

        internal void OnNodePropertyChanged(WpfTreeNode node, PropertyChangedEventArgs e)
        {
            NodePropertyChanged?.Invoke(node, e);
        }
    }

    /// <summary>
    /// Shows the children of the model's root: a check box, icon, text, action and comment a node.
    /// </summary>
    public class WpfTreeView : TreeView
    {
        const string NodeTemplate =
            "<HierarchicalDataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' ItemsSource='{Binding Children}'>" +
            "<StackPanel Orientation='Horizontal'>" +
            "<CheckBox IsChecked='{Binding IsChecked}' Visibility='{Binding CheckBoxVisibility}' IsEnabled='{Binding CheckBoxEnabled}' VerticalAlignment='Center' />" +
            "<Image Source='{Binding Image}' Width='16' Height='16' Margin='2,0' />" +
            "<TextBlock Text='{Binding Text}' />" +
            "<TextBlock Text='{Binding ActionText}' Foreground='{Binding ActionBrush}' Margin='12,0,0,0' />" +
            "<TextBox Text='{Binding Comment, UpdateSourceTrigger=LostFocus}' MinWidth='80' Margin='12,0,0,0' />" +
            "</StackPanel></HierarchicalDataTemplate>";

        WpfTreeModel _treeModel;

        public WpfTreeView()
        {
            ItemTemplate = (DataTemplate)XamlReader.Parse(NodeTemplate);
        }

        public WpfTreeModel TreeModel
        {
            get { return _treeModel; }
            set
            {
                _treeModel = value;
                ItemsSource = value?.Root.Children;
            }
        }

        /// <summary>
        /// Keeps the nodes' IsExpanded in step with their items, on top of the item style that the
        /// view's resources give.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            var style = new Style(typeof(TreeViewItem), TryFindResource(typeof(TreeViewItem)) as Style);
            style.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
            ItemContainerStyle = style;
            base.OnInitialized(e);
        }

        /// <summary>
        /// The node behind an element of an item, such as a menu item of its context menu.
        /// </summary>
        public object GetObjectFromElement(object element)
        {
            return (element as FrameworkElement)?.DataContext;
        }
    }
}
