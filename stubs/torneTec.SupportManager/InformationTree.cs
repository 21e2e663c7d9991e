// Stand-in for the torneTec Support Manager, a component of the product that is not part of this
// repository: the information tree that the user selects from, and its items that collect their text.
namespace torneTec.SupportManager
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using torneTec.SessionManagerInterfaces.Support;
    using torneTec.SupportManager.Interfaces;

    /// <summary>
    /// An entry of the information tree; a change of its selection shows on its parents too.
    /// </summary>
    internal abstract class InformationNode : ISelectable, INotifyPropertyChanged
    {
        protected InformationNode(string displayName)
        {
            this.DisplayName = displayName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName { get; private set; }

        public abstract bool? IsSelected { get; set; }

        internal InformationNode Parent { get; set; }

        protected void SelectionChanged()
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
            this.Parent?.SelectionChanged();
        }
    }

    /// <summary>
    /// A group or category: selected when all its children are, not selected when none is, else
    /// null. Selecting it selects all its children.
    /// </summary>
    internal abstract class InformationBranch<T> : InformationNode where T : InformationNode
    {
        protected InformationBranch(string displayName, IEnumerable<T> children) : base(displayName)
        {
            this.Children = children.ToList();
            this.Children.ForEach(child => child.Parent = this);
        }

        internal List<T> Children { get; private set; }

        public override bool? IsSelected
        {
            get
            {
                if (this.Children.All(child => child.IsSelected == true))
                {
                    return true;
                }
                return this.Children.All(child => child.IsSelected == false) ? false : (bool?)null;
            }

            set
            {
                this.Children.ForEach(child => child.IsSelected = value);
            }
        }
    }

    internal class InformationGroup : InformationBranch<InformationCategory>, ISupportInformationGroup
    {
        internal InformationGroup(string displayName, IEnumerable<InformationCategory> categories) : base(displayName, categories)
        {
        }

        public IEnumerable<ISupportInformationCategory> Categories => this.Children;
    }

    internal class InformationCategory : InformationBranch<InformationItem>, ISupportInformationCategory
    {
        internal InformationCategory(string displayName, IEnumerable<InformationItem> items) : base(displayName, items)
        {
        }

        public IEnumerable<ISupportInformationWrapper> Items => this.Children;
    }

    /// <summary>
    /// An information item; one collected on demand offers itself as its collector.
    /// </summary>
    internal class InformationItem : InformationNode, ISupportInformationWrapper, ICollectSupportInformation
    {
        private readonly Func<string> collect;
        private readonly bool onDemand;
        private bool selected;
        private string text;

        internal InformationItem(string displayName, bool onDemand, Func<string> collect) : base(displayName)
        {
            this.onDemand = onDemand;
            this.collect = collect;
        }

        public override bool? IsSelected
        {
            get
            {
                return this.selected;
            }

            set
            {
                this.selected = value == true;
                this.SelectionChanged();
            }
        }

        public ICollectSupportInformation CollectInformation => this.onDemand ? this : null;

        public bool IsCollected { get; private set; }

        /// <summary>
        /// The text collected last, collected now when it was not yet; null when collecting failed.
        /// </summary>
        public string DisplayRepresentation
        {
            get
            {
                if (!this.IsCollected)
                {
                    this.CollectNow();
                }
                return this.text;
            }
        }

        public string LastDisplayRepresentationError { get; private set; }

        public void CollectNow()
        {
            try
            {
                this.text = this.collect();
                this.LastDisplayRepresentationError = null;
            }
            catch (Exception ex)
            {
                this.text = null;
                this.LastDisplayRepresentationError = ex.Message;
            }
            this.IsCollected = true;
        }
    }
}
