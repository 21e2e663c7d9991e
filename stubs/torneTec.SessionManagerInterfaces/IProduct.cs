// Stand-in for the interface assembly of the torneTec Session Manager, a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces
{
    /// <summary>
    /// One product of an installation set.
    /// </summary>
    public interface IProduct
    {
        string UniqueName { get; }

        string DisplayName { get; }

        string Version { get; }

        bool DependsOnMatlab { get; }
    }
}
