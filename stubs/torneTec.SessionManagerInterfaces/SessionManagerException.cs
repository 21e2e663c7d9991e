// Stand-in for the interface assembly of the torneTec Session Manager, a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces.Exceptions
{
    using System;

    /// <summary>
    /// A failure of the session manager or of the tools working with it.
    /// </summary>
    public class SessionManagerException : Exception
    {
        public SessionManagerException(string message)
            : base(message)
        {
        }

        public SessionManagerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
