using System.ComponentModel;
using System.Security.Permissions;

namespace torneTec.SessionManagerGUI.BakerMapiMail
{
	// <summary>
	// Information about one recipient
	// </summary>

	public class Recipient
	{
		// the e-mail address of the recipient

		public string Address;
		
		// the name to display

		public string DisplayName;

		/// <summary>
		/// Defaults to a plain To recipient when no type is passed.
		/// </summary>
		public MapiMailMessage.RecipientType RecipientType = 
			MapiMailMessage.RecipientType.To;


		public Recipient(string address)
		{
			Address = address;
		}


		public Recipient(string address, string displayName)
		{
			Address = address;
			DisplayName = displayName;
		}


		public Recipient(string address,
						 MapiMailMessage.RecipientType recipientType)
		{
			Address = address;
			RecipientType = recipientType;
		}


		public Recipient(string address,
						 string displayName,
						 MapiMailMessage.RecipientType recipientType)
		{
			Address = address;
			DisplayName = displayName;
			RecipientType = recipientType;
		}

	
		// This method will build a new '_MapiRecipDesc', fill it with
		// our data and return it to the caller

		internal MapiMailMessage.MAPIHelperInterop.MapiRecipDesc GetInteropRepresentation()
		{
			// Without a display name, the address goes into Name and Address stays unset. With a
			// display name, both fields are filled.
			MapiMailMessage.MAPIHelperInterop.MapiRecipDesc interop_recip = new 
				MapiMailMessage.MAPIHelperInterop.MapiRecipDesc();

			if (null == this.DisplayName)
			{
				interop_recip.Name = this.Address;
			}
			else
			{
				interop_recip.Name = this.DisplayName;
				interop_recip.Address = this.Address;
			}
		
			// The enum's numeric value is used directly as the MAPI recipient class, so the enum
			// values must match MAPI's.
			interop_recip.RecipientClass = (int) this.RecipientType;

			return interop_recip;
		}
	}
}
