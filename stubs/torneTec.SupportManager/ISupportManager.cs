// Stand-in for the torneTec Support Manager, a component of the product that is not part of this
// repository: the members the Installation Manager calls.
namespace torneTec.SupportManager
{
    using System.Collections.Generic;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Support;
    using torneTec.SupportManager.Interfaces;

    /// <summary>
    /// Collects support information and saves or mails it.
    /// </summary>
    public interface ISupportManager
    {
        string ProductVersion { get; set; }

        IEnumerable<ISupportInformationGroup> InformationGroups { get; }

        UserInformation UserInformation { get; }

        IList<string> AdditionalFiles { get; }

        void Initialize(ISessionManager sessionManager);

        void SaveInformation(string filePath);

        PrepareMailOption PrepareMail(IDisplayMailError displayMailError);
    }
}
