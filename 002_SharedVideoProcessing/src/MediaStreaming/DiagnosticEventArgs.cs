using System;

namespace Shared.VideoProcessing.MediaStreaming
{
	/// <summary>
	/// Provides extra information about diagnostics.
	/// </summary>
	public class DiagnosticEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DiagnosticEventArgs"/> class.
		/// </summary>
		/// <param name="information">Diagnostic information.</param>
		public DiagnosticEventArgs(DiagnosticInfo information)
		{
			// Information is passed through unchecked and may be null.
			Information = information;
		}

		/// <summary>
		/// Gets the diagnostic information.
		/// </summary>
		public DiagnosticInfo Information { get; }
	}
}
