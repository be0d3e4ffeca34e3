/*
 * Carries one message text and its character count to MessageReceived handlers.
 */
using System;

namespace PptServer
{
	public class RemoteServerEventArgs : EventArgs 
	{
		public string message;
		public int bytes;	
		public RemoteServerEventArgs(string message, int bytes)
		{
			this.message = message;
			this.bytes = bytes;
		}
	}
}
