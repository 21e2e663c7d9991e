// Stand-in for the interface assembly of the torneTec Session Manager, a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces
{
    /// <summary>
    /// One connected license dongle.
    /// </summary>
    public interface IDongle
    {
        int LicenseIdentificationNumber { get; }

        int SerialLow { get; }

        int SerialHigh { get; }
    }
}
