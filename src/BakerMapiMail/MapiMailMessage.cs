/*
 * Builds a mail message from recipients, a subject and a body, and opens it in the system mail
 * client through Simple MAPI. ShowDialog turns each Recipient into its interop record and copies
 * the records side by side into one unmanaged buffer. It then points a MapiMessage at that buffer
 * and calls MAPISendMail. The marshaled strings and the buffer are released in a finally block,
 * whatever the call returns. RecipientCollection lets callers add a recipient by its address
 * alone.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.BakerMapiMail
{
	/// <summary>
	/// A mail message handed to the system's mail client through Simple MAPI (Windows only).
	/// </summary>
	public class MapiMailMessage
	{
		/// <summary>
		/// The MAPI recipient classes.
		/// </summary>
		public enum RecipientType : int
		{
			/// <summary>
			/// These values go into each record's RecipientClass field.
			/// </summary>
			To = 1,
			CC = 2,
			BCC = 3
		}

		/// <summary>
		/// Readonly: Recipients always hands out this one collection, so callers fill it in place
		/// before calling ShowDialog.
		/// </summary>
		private readonly RecipientCollection recipients = new RecipientCollection();

		public RecipientCollection Recipients
		{
			get { return this.recipients; }
		}

		public string Subject { get; set; }

		public string Body { get; set; }

		/// <summary>
		/// Opens the mail client's window with the message filled in; the user sends it.
		/// </summary>
		public void ShowDialog()
		{
			MAPIHelperInterop.MapiRecipDesc[] interopRecipients = new MAPIHelperInterop.MapiRecipDesc[this.recipients.Count];
			for (int i = 0; i < interopRecipients.Length; i++)
			{
				interopRecipients[i] = this.recipients[i].GetInteropRepresentation();
			}

			int size = Marshal.SizeOf(typeof(MAPIHelperInterop.MapiRecipDesc));
			// Room for at least one record is allocated even with no recipients. With three
			// recipients and a record size of S, the buffer is 3·S bytes and record i starts at
			// i·S.
			IntPtr recipientBuffer = Marshal.AllocHGlobal(size * Math.Max(1, interopRecipients.Length));
			try
			{
				for (int i = 0; i < interopRecipients.Length; i++)
				{
					// false, because the fresh buffer holds no earlier structure whose strings
					// could be freed.
					Marshal.StructureToPtr(interopRecipients[i], recipientBuffer + i * size, false);
				}

				MAPIHelperInterop.MapiMessage message = new MAPIHelperInterop.MapiMessage
				{
					Subject = this.Subject,
					NoteText = this.Body,
					RecipientCount = interopRecipients.Length,
					Recipients = recipientBuffer
				};
				// No session and no parent window are given. MAPI_LOGON_UI lets the client ask for
				// a logon, and MAPI_DIALOG shows the compose window, so the flags are 0x9.
				int result = MAPIHelperInterop.MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPIHelperInterop.MAPI_LOGON_UI | MAPIHelperInterop.MAPI_DIALOG, 0);
				// MAPI_USER_ABORT means the user closed the window, so only other codes are
				// logged.
				if (result != MAPIHelperInterop.SUCCESS_SUCCESS && result != MAPIHelperInterop.MAPI_USER_ABORT)
				{
					MessageHandler.Instance.WriteToLog("Preparing the mail failed with MAPI error " + result + ".", true);
				}
			}
			finally
			{
				for (int i = 0; i < interopRecipients.Length; i++)
				{
					// Frees the ANSI strings that StructureToPtr allocated for each record, before
					// the block itself is freed.
					Marshal.DestroyStructure(recipientBuffer + i * size, typeof(MAPIHelperInterop.MapiRecipDesc));
				}
				Marshal.FreeHGlobal(recipientBuffer);
			}
		}

		/// <summary>
		/// The Simple MAPI declarations.
		/// </summary>
		internal class MAPIHelperInterop
		{
			internal const int SUCCESS_SUCCESS = 0;
			internal const int MAPI_USER_ABORT = 1;
			internal const int MAPI_LOGON_UI = 0x1;
			internal const int MAPI_DIALOG = 0x8;

			/// <summary>
			/// Sequential ANSI layout, so each record matches what MAPI32 reads from the buffer.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
			internal class MapiRecipDesc
			{
				public int Reserved;
				public int RecipientClass;
				public string Name;
				public string Address;
				public int eIDSize;
				public IntPtr EntryID;
			}

			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
			internal class MapiMessage
			{
				public int Reserved;
				public string Subject;
				public string NoteText;
				public string MessageType;
				public string DateReceived;
				public string ConversationID;
				public int Flags;
				public IntPtr Originator;
				public int RecipientCount;
				public IntPtr Recipients;
				public int FileCount;
				public IntPtr Files;
			}

			[DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
			internal static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);
		}
	}

	/// <summary>
	/// The recipients of a mail message.
	/// </summary>
	public class RecipientCollection : Collection<Recipient>
	{
		public void Add(string address)
		{
			this.Add(new Recipient(address));
		}
	}
}
