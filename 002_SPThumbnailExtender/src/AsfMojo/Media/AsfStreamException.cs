/*
 * Plain exception subclass offering parameterless and message-carrying constructors.
 */
using System;
using Ionic.Zip;

namespace AsfMojo.Media
{
	public class AsfStreamException : Exception
	{
		public AsfStreamException ()
		{
		}
		public AsfStreamException (string message) : base (message)
		{
		}		
	}
}
