// Stand-in for the interface assembly of the torneTec Session Manager, a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces.Plugins
{
    using System.Collections.Generic;

    /// <summary>
    /// An installation set that brings its own configuration pages.
    /// </summary>
    public interface ISessionManagerUI
    {
        IEnumerable<ICustomConfigurator> CustomConfigurations { get; }
    }

    /// <summary>
    /// One configuration page of an installation set.
    /// </summary>
    public interface ICustomConfigurator
    {
        string DisplayName { get; }
    }
}
