// Stand-in for the torneTec Support Manager, a component of the product that is not part of this
// repository: the members the Installation Manager calls.
namespace torneTec.SupportManager.Interfaces
{
    using System.Collections.Generic;
    using torneTec.SessionManagerInterfaces.Support;

    /// <summary>
    /// A group of information categories, the top level of the information tree.
    /// </summary>
    public interface ISupportInformationGroup : ISelectable
    {
        string DisplayName { get; }

        IEnumerable<ISupportInformationCategory> Categories { get; }
    }

    /// <summary>
    /// A category of information items within a group.
    /// </summary>
    public interface ISupportInformationCategory : ISelectable
    {
        string DisplayName { get; }

        IEnumerable<ISupportInformationWrapper> Items { get; }
    }
}
