// Stand-in for the torneTec Support Manager, a component of the product that is not part of this
// repository: the members the Installation Manager calls.
namespace torneTec.SupportManager
{
    using System;
    using System.Collections.Generic;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Support;
    using torneTec.SupportManager.Interfaces;

    /// <summary>
    /// The support manager.
    /// </summary>
    public class SupportManager : ISupportManager
    {
        public string ProductVersion { get; set; }

        public IEnumerable<ISupportInformationGroup> InformationGroups => throw new NotImplementedException();

        public UserInformation UserInformation => throw new NotImplementedException();

        public IList<string> AdditionalFiles => throw new NotImplementedException();

        public void Initialize(ISessionManager sessionManager) => throw new NotImplementedException();

        public void SaveInformation(string filePath) => throw new NotImplementedException();

        public PrepareMailOption PrepareMail(IDisplayMailError displayMailError) => throw new NotImplementedException();
    }
}
