/*
 * Checks the message framing on in-memory streams, without sockets. Strings written with
 * WriteString, an empty one too, read back in order, and a stream that ends early gives null from
 * ReadString and readFile.
 */
using System.IO;
using Xunit;

namespace PptServer.Tests
{
	//the framing of the wire protocol
	public class RemoteServerTests
	{
		private readonly RemoteServer server = new RemoteServer(0);

		[Fact]
		public void WriteStringThenReadString_GivesTextBack()
		{
			MemoryStream stream = new MemoryStream();
			server.WriteString(stream, "C:\\talks\\deck.ppt");
			server.WriteString(stream, "");
			stream.Position = 0;
			Assert.Equal("C:\\talks\\deck.ppt", server.ReadString(stream));
			Assert.Equal("", server.ReadString(stream));
		}

		[Fact]
		public void StreamEndingEarly_GivesNoStringOrNoFile()
		{
			MemoryStream stream = new MemoryStream();
			server.WriteString(stream, "open");
			// Four bytes hold only part of the framed message.
			Assert.Null(server.ReadString(new MemoryStream(stream.ToArray(), 0, 4)));
			Assert.Null(server.readFile(new MemoryStream(new byte[3]), 4));
		}
	}
}
