/*
 * Defines the library's base exception, derived from ApplicationException, with the three standard
 * constructors.
 */
using System;

namespace ICSharpCode.SharpZipLib
{
	/// <summary>
	/// Base exception for this library.
	/// </summary>
	public class SharpZipBaseException : ApplicationException
	{
		public SharpZipBaseException() : base()
		{
		}

		public SharpZipBaseException(string msg) : base(msg)
		{
		}

		public SharpZipBaseException(string message, System.Exception innerException) : base(message, innerException)
		{
		}
	}
}
