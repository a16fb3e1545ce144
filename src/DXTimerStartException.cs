/*
 * Defines an exception type that only carries a message, derived from ApplicationException.
 */
using System;

namespace CyvaNex
{
	public class DXTimerStartException : ApplicationException
	{
		/// <summary>
		/// Passes the message unchanged to the base constructor.
		/// </summary>
		public DXTimerStartException(string message) : base(message)
		{
		}
	}
}
