using System;

namespace QuickClipboard
{
	/// <summary>
	/// Carries the clipboard sequence number of a clipboard change.
	/// </summary>
	internal sealed class ClipboardChangedEventArgs : EventArgs
	{
		internal ClipboardChangedEventArgs(uint sequenceNumber)
		{
			SequenceNumber = sequenceNumber;
		}

		/// <summary>
		/// Set once at construction and read-only outside the class.
		/// </summary>
		internal uint SequenceNumber { get; private set; }
	}
}
