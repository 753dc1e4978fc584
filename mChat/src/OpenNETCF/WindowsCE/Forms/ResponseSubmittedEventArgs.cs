/*
 * Passes the text a user submitted to handlers of the response event; it is set once in the
 * constructor and exposed read-only.
 */
using System;

namespace OpenNETCF.WindowsCE.Forms
{
	/// <summary>
	/// Event arguemnts for the ResponseSubmitted event
	/// </summary>
	public class ResponseSubmittedEventArgs : EventArgs
	{
		// The message submitted by the user
		private string m_response;

		/// <summary>
		/// Initializes a new instance of the ResponseSubmittedEventArgs class
		/// </summary>
		/// <param name="response">The message submitted by the user</param>
		public ResponseSubmittedEventArgs(string response)
		{
			// Stored as given, with no check, so a null response stays null.
			m_response = response;
		}

		/// <summary>
		/// The message submitted by the user
		/// </summary>
		public string Response
		{
			get{return m_response;}
		}
	}
}
