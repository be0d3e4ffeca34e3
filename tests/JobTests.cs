/*
 * Tests each server job end to end. The constructor runs a Form1 message loop on its own STA
 * thread and sends console output into a synchronized StringWriter. Listen picks a free loopback
 * port and calls the start handler by reflection. Each test then talks through a TcpClient,
 * framing messages with an unstarted RemoteServer, and waits by polling the log box or the printed
 * text. Dispose stops the server, closes the window and restores the console.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PptServer.Tests
{
	//each job through a real Form1 with its StartServer pressed, and a client on 127.0.0.1
	public class JobTests : IDisposable
	{
		private readonly Form1 form = new Form1();
		/// <summary>
		/// Only its framing methods are used, to write and read the client side of each message.
		/// </summary>
		private readonly RemoteServer codec = new RemoteServer(0);
		private readonly StringWriter powerPoint = new StringWriter();
		private readonly TextWriter printing;
		private readonly TextWriter console = Console.Out;
		private readonly Thread window;
		private int port;
		/// <summary>
		/// The current client connection; the quit test swaps it to speak for two clients in turn.
		/// </summary>
		private NetworkStream stream;

		public JobTests()
		{
			//what the PowerPoint stand-in prints
			printing = TextWriter.Synchronized(powerPoint);
			Console.SetOut(printing);
			//the window runs on a thread of its own, as under Main, and a control used from another thread throws
			Control.CheckForIllegalCrossThreadCalls = true;
			// Set on the window thread. Waiting for it means the form's handle exists before
			// anything calls form.Invoke.
			bool shown = false;
			form.Shown += delegate { shown = true; };
			window = new Thread(() => Application.Run(form));
			window.SetApartmentState(ApartmentState.STA);
			window.Start();
			WaitFor(() => shown);
		}

		public void Dispose()
		{
			// Null when a test never pressed StartServer.
			RemoteServer server = Field<RemoteServer>("remoteServer");
			if (server != null)
			{
				//a client leaves by saying quit
				if (stream != null && server.clientConn.Connected)
				{
					Send("quit");
					// Bounded, so a reader that never ends cannot hang the test run.
					server.clientThread.Join(5000);
				}
				server.StopServer();
			}
			// The Exit button test has already closed it.
			if (form.Visible)
				OnWindow(form.Close);
			Console.SetOut(console);
		}

		[Fact]
		public void Start_ShowsRemoteServerWindow()
		{
			Assert.Equal("Remote Server", form.Text);
			Assert.Equal("8000", Field<TextBox>("txtServerPort").Text);
			Assert.Equal("StartServer", Field<Button>("cmdStart").Text);
			Assert.Equal("Clear", Field<Button>("cmdClear").Text);
			Assert.Equal("Exit", Field<Button>("cmdExit").Text);
		}

		[Fact]
		public void StartServer_ListensOnPortAndLogsEachMessage()
		{
			Thread writer = null;
			// Records the thread that changes the log, so the server must marshal its updates onto
			// the window thread.
			Field<TextBox>("txtInfo").TextChanged += delegate { writer = Thread.CurrentThread; };
			Start();
			Assert.False(Field<Button>("cmdStart").Enabled);
			//a read may end inside a character
			byte[] hello = Encoding.Unicode.GetBytes("hello\u0003");
			// One byte is half of the first UTF-16 character. The sleep lets the server read it
			// alone, yet the log must still show hello whole.
			stream.Write(hello, 0, 1);
			Thread.Sleep(200);
			stream.Write(hello, 1, hello.Length - 1);
			Send("there");
			WaitFor(() => Log.Contains("hello\r\nthere\r\n"));
			Assert.Same(window, writer);

			//a client that leaves without quit frees the server for the next
			stream.Close();
			Connect();
			Send("again");
			WaitFor(() => Log.Contains("again\r\n"));
		}

		[Fact]
		public void File_SavesUploadReplacingEarlierOneWhole()
		{
			Start();
			// Fourteen bytes, then five. A save that only overwrote would leave
			// "four\nwo\nthree\n".
			Upload("one\ntwo\nthree\n");
			Upload("four\n");
			//the server reads a client's messages in turn: once this one is logged, both uploads are saved
			Send("saved?");
			WaitFor(() => Log.Contains("saved?\r\n"));
			// The file lands at this fixed path whatever path the client named.
			Assert.Equal("four\n", File.ReadAllText(@"C:\fyp_presentation.ppt"));

			//a client that leaves before the whole file came leaves the earlier upload as it was
			Send("file");
			Send(@"D:\talks\deck.ppt");
			Send("100");
			// Only 3 of the 100 announced bytes arrive before the client leaves.
			stream.Write(new byte[3], 0, 3);
			stream.Close();
			Connect();
			Send("still there?");
			WaitFor(() => Log.Contains("still there?\r\n"));
			Assert.Equal("four\n", File.ReadAllText(@"C:\fyp_presentation.ppt"));
		}

		[Fact]
		public void Open_SendsSlideCountThenThumbnailAndNotesOfEach()
		{
			Start();
			Upload("first notes\nsecond notes\n");
			Send("open");
			Assert.Equal("2", Read());
			foreach (string notes in new[] { "first notes", "second notes" })
			{
				// Each thumbnail is announced by its length as a string, then read as exactly that
				// many raw bytes.
				byte[] data = codec.readFile(stream, int.Parse(Read()));
				using (Image thumb = Image.FromStream(new MemoryStream(data)))
				{
					Assert.Equal(ImageFormat.Jpeg.Guid, thumb.RawFormat.Guid);
					Assert.Equal(new Size(226, 170), thumb.Size);
				}
				Assert.Equal(notes, Read());
			}
		}

		[Fact]
		public void CommandsBeforeOpenOrRun_ChangeNothing()
		{
			Start();
			// "done" is only a marker: once it is logged, every earlier message has been handled.
			foreach (string early in new[] { "run", "next", "previous", "stroke", "0,17,34,51,68,", "exit", "done" })
				Send(early);
			WaitFor(() => Log.Contains("done\r\n"));
			// Empty even after exit, so nothing reached PowerPoint, not even Quit.
			Assert.Equal("", Printed);
		}

		[Fact]
		public void Run_StartsSlideShowAtSlideOne()
		{
			StartShow(3);
			WaitFor(() => Shown("slide 1 of 3"));
		}

		[Fact]
		public void NextAndPrevious_MoveSlideShowOneSlide()
		{
			StartShow(3);
			Send("next");
			WaitFor(() => Shown("slide 2 of 3"));
			Send("previous");
			WaitFor(() => Shown("slide 1 of 3"));
		}

		[Fact]
		public void Stroke_DrawsEachSegmentScaledFromThumbnailToSlide()
		{
			StartShow(1);
			Send("stroke");
			// The points are the pairs after the leading 0, each scaled by 540/170. So 17 gives 54
			// and 102 gives 324, and three points draw two segments.
			Send("0,17,34,51,68,85,102,");
			WaitFor(() => Shown("line (162, 216) to (270, 324) on slide 1"));
			Assert.Contains("line (54, 108) to (162, 216) on slide 1", Printed);

			//a stroke of many points is a long message
			Send("stroke");
			// 52 points in one long message; its last segment runs from (17,34) to (51,68).
			Send("0," + new StringBuilder().Insert(0, "17,34,", 50) + "51,68,");
			WaitFor(() => Shown("line (54, 108) to (162, 216) on slide 1"));
		}

		[Fact]
		public void Quit_EndsSlideShowClosesConnectionAndLetsNextClientConnect()
		{
			StartShow(2);
			//the next client, connecting meanwhile, waits its turn
			NetworkStream first = stream;
			Connect();
			// Gives the second client time to connect while the first is still being served.
			Thread.Sleep(200);
			NetworkStream next = stream;
			stream = first;
			Send("one");
			Send("two");
			WaitFor(() => Log.Contains("one\r\ntwo\r\n"));

			Send("quit");
			stream.ReadTimeout = 5000;
			// A read of 0 bytes means the server closed the connection. The timeout makes a hang
			// fail instead.
			Assert.Equal(0, stream.Read(new byte[1], 0, 1));
			Assert.Contains("slide show ended", Printed);
			stream = next;
			Send("again");
			WaitFor(() => Log.Contains("again\r\n"));
		}

		[Fact]
		public void Exit_ClosesPowerPoint()
		{
			StartShow(1);
			Send("exit");
			WaitFor(() => Shown("PowerPoint: closed"));
		}

		[Fact]
		public void Clear_EmptiesMessageLog()
		{
			OnWindow(() => Field<TextBox>("txtInfo").Text = "Waiting for connection...\r\n");
			Click("cmdClear_Click");
			Assert.Equal("", Log);
		}

		[Fact]
		public void ExitButton_ClosesWindowAndStopsServer()
		{
			Start();
			Send("hello");
			WaitFor(() => Log.Contains("hello\r\n"));
			Click("cmdExit_Click");
			WaitFor(() => !form.Visible);
			// The listener is stopped, so a new connection is refused.
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
			//the connected client's reader does not keep the program running
			Assert.True(Field<RemoteServer>("remoteServer").clientThread.IsBackground);
		}

		private void Start()
		{
			Listen();
			Connect();
		}

		private void Listen()
		{
			// Port 0 lets the system pick a free port. It is released at once so that the server
			// can bind it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			OnWindow(() => Field<TextBox>("txtServerPort").Text = port.ToString());
			Click("cmdStart_Click");
		}

		private void StartShow(int slides)
		{
			Start();
			Upload(new StringBuilder().Insert(0, "notes\n", slides).ToString());
			Send("open");
			// Drains the whole open reply, so the next read or send starts on a message boundary.
			int count = int.Parse(Read());
			for (int i = 0; i < count; i++)
			{
				codec.readFile(stream, int.Parse(Read()));
				Read();
			}
			Send("run");
		}

		private void Connect()
		{
			stream = new TcpClient("127.0.0.1", port).GetStream();
		}

		private void Upload(string presentation)
		{
			byte[] data = Encoding.ASCII.GetBytes(presentation);
			Send("file");
			Send(@"D:\talks\deck.ppt");
			// The length goes as a decimal string, and the raw bytes follow unframed.
			Send(data.Length.ToString());
			stream.Write(data, 0, data.Length);
		}

		private void Send(string message)
		{
			codec.WriteString(stream, message);
		}

		private string Read()
		{
			return codec.ReadString(stream);
		}

		private string Log
		{
			// The TextBox belongs to the window thread, so it is read there.
			get { return (string)form.Invoke(new Func<string>(() => Field<TextBox>("txtInfo").Text)); }
		}

		//read under the lock that the server's threads print under
		private string Printed
		{
			get { lock (printing) return powerPoint.ToString(); }
		}

		//the last line that the PowerPoint stand-in printed ends with this
		private bool Shown(string text)
		{
			// TrimEnd drops the newline that WriteLine adds.
			return Printed.TrimEnd().EndsWith(text);
		}

		private static void WaitFor(Func<bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!done() && DateTime.Now < end)
				Thread.Sleep(20);
			// Checks once more after the ten-second poll, so a timeout fails as an assertion.
			Assert.True(done());
		}

		private T Field<T>(string name)
		{
			// Private fields are read by name. A wrong name makes GetField return null and
			// GetValue throw.
			return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private void Click(string handler)
		{
			OnWindow(() => typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty }));
		}

		private void OnWindow(Action action)
		{
			form.Invoke(action);
		}
	}
}
