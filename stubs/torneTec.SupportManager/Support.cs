// Stand-in for the torneTec Support Manager, a component of the product that is not part of this
// repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces.Support
{
    using System.ComponentModel;

    /// <summary>
    /// An entry of the information tree that the user can select; null means partly selected.
    /// </summary>
    public interface ISelectable
    {
        bool? IsSelected { get; set; }
    }

    /// <summary>
    /// One information item of the tree with its collected text.
    /// </summary>
    public interface ISupportInformationWrapper
    {
        string DisplayName { get; }

        /// <summary>
        /// The collected text; null when collecting failed.
        /// </summary>
        string DisplayRepresentation { get; }

        string LastDisplayRepresentationError { get; }

        /// <summary>
        /// The collector of an item that is collected on demand, else null.
        /// </summary>
        ICollectSupportInformation CollectInformation { get; }
    }

    /// <summary>
    /// Collects the text of an information item on demand.
    /// </summary>
    public interface ICollectSupportInformation
    {
        bool IsCollected { get; }

        void CollectNow();
    }

    /// <summary>
    /// Shows mail errors and asks the user what to do with a large mail.
    /// </summary>
    public interface IDisplayMailError
    {
        void DisplayError(string errorMessage);

        PrepareMailOption QueryLargeMailHandling(long fileSize, out string informationFilePath);
    }

    /// <summary>
    /// The user's answer to a large mail, and the result of preparing a mail.
    /// </summary>
    public enum PrepareMailOption
    {
        Continue,
        LargeButton,
        CancelButton,
    }

    /// <summary>
    /// What the user tells about the problem.
    /// </summary>
    public class UserInformation : INotifyPropertyChanged
    {
        private string description;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                this.description = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Description"));
            }
        }
    }
}
