using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace PptServer
{
	/// <summary>
	/// TCP server for one client at a time; text messages are UTF-16LE strings ended by character
	/// 3, and raw byte blocks carry no terminator.
	/// </summary>
	public class RemoteServer
    {
        private int m_serverPort;
        //for sending dat
        public byte[] byteResponse;


        //to establish connection with the client
        public TcpListener tcpServer;
        public TcpClient clientConn;

        //ip info
        public IPHostEntry thisHost;

        //threads
        public Thread serverThread;
        public Thread clientThread;

        //delegate event
        public delegate void EventDelegate(object from, RemoteServerEventArgs args);



        //message to be send
        private string m_Message = "";
        //message that is send
        private string m_sendMessageText = "";

        //constructor
        public RemoteServer(int serverPort)
        {
            m_serverPort = serverPort;
        }

        //stop the server loop
        public void StopServer()
        {
            // Requires StartServer to have run, since both fields are set there.
            serverThread.Abort();
            tcpServer.Stop();
        }

        //start the server loop
        public void StartServer()
        {
            tcpServer = new TcpListener(IPAddress.Any, m_serverPort);
            thisHost  = Dns.Resolve(Dns.GetHostName());

            //Start the listener
            tcpServer.Start();

            //create a thread for listening for a connection
            serverThread = new Thread(new ThreadStart(ListenServer));
            serverThread.IsBackground = true; //closing the window ends the program
            serverThread.Start();
        }

        public void parseMessage(String msg)
        {
            //check terminate string		
            if (msg.Equals("quit"))
            {
                // The form handles "quit" before the connection closes; Abort then ends this
                // reader thread, which lets ListenServer's Join return and accept the next client.
                ShowMessage(msg);
                clientConn.Close();
                clientThread.Abort();
            }
            else
            {
                //event will happen
                ShowMessage(msg);
            }
        }

        //read data stream from client
        public void readServer()
        {
            try
            {
                for (; ; )
                {
                    NetworkStream stream = clientConn.GetStream();

                    string data;

                    data = ReadString(stream);
                    if (data == null) //the client has closed the connection
                    {
                        clientConn.Close();
                        break;
                    }

                    parseMessage(data);
                }
            }
            catch (SocketException exp)
            {
                if (exp.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                }

            }
            catch (IOException) //the client's connection was reset
            {
                clientConn.Close();
            }
        }
        //read a endofMessage terminated string from stream
        public string ReadString(Stream n)
        {
            // Two bytes are read at a time so the terminator test always lines up with a UTF-16
            // character; start stays even, so start + 2 never passes the buffer end.
            byte[] buffer = new byte[512];
            int start = 0;
            int inbytes;
            while (true)
            {
                if (start == buffer.Length) //a long message, such as a stroke of many points
                    Array.Resize(ref buffer, buffer.Length * 2);
                inbytes = n.Read(buffer, start, 2);
                if (inbytes == 1) //a read may end between the two bytes of a character
                    inbytes += n.Read(buffer, start + 1, 1);
                if (inbytes == 2)
                {
                    // The terminator is never added to start, so "run" arrives as 8 bytes and only
                    // the first 6 are decoded.
                    if (buffer[start] == END_OF_MESSAGE && buffer[start + 1] == 0)
                    {
                        break;
                    }
                }
                else
                {
                    // A stream that ends partway through a message loses the partial text.
                    return null; //the stream has ended
                }
                start += inbytes;
            }
            UnicodeEncoding uni = new UnicodeEncoding();
            int numchars = uni.GetCharCount(buffer, 0, start);
            char[] retChar = new char[numchars];
            uni.GetChars(buffer, 0, start, retChar, 0);
            return new string(retChar);
        }

        //read numbytes info from stream
        public byte[] readFile(Stream n, int numbytes)
        {
            int total = 0;
            int inbytes;
            // A negative size throws on allocation; a size of zero returns an empty array at once.
            byte[] tbuf = new byte[numbytes];
            while (total < numbytes)
            {
                inbytes = n.Read(tbuf, total, numbytes - total);
                if (inbytes == 0)
                {
                    // A null result means the stream ended before numbytes had arrived.
                    return null;
                }
                total += inbytes;
            }
            return tbuf;
        }

        //listen for a connection
        private void ListenServer()
        {
            try
            {
                //ListenServer will stay here until user stops the server
                for (; ; )
                {
                    m_Message = "Waiting for connection...";
                    ShowMessage(m_Message);

                    //only proceed when a connection is found
                    clientConn = tcpServer.AcceptTcpClient();

                    m_Message = "Accepted client ... ";
                    ShowMessage(m_Message);
                    clientThread = new Thread(new ThreadStart(readServer));
                    clientThread.IsBackground = true;
                    clientThread.Start();
                    //one client at a time: clientConn and the form's presentation are this client's until it leaves
                    clientThread.Join();

                }
            }
            catch (SocketException exp)
            {
                if (exp.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                }

            }
        }//end ListenServer



        //take event handler from form which will be executed
        //everytime server receives a new message 
        public event EventDelegate MessageReceived;



        /// <summary>
        /// Handlers run on the thread that raises the message, the listener or the reader, so
        /// receivers must marshal to their own thread.
        /// </summary>
        public void issueEvent(RemoteServerEventArgs args)
        {
            //send a message back to form
            EventDelegate handler = MessageReceived;
            // The local copy keeps a handler removed between the check and the call from turning
            // null.
            if (handler != null)
                handler(this, args);
        }

        private void ShowMessage(String message)
        {
            issueEvent(new RemoteServerEventArgs(message, message.Length));


        }


        #region sendmessage

        public void SendMessage(String message)
        {
            m_sendMessageText = message;
            try
            {
                m_Message = "Sending data";
                // On the form's thread this status reaches the form's handler directly; it matches
                // no command, so it is only logged.
                ShowMessage(m_Message);
                //send data to client
                WriteString(clientConn.GetStream(), message);

            }
            catch (SocketException exp)
            {
                if (exp.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    ShowMessage("Error, port in use");
                }
            }


        }




        public void SendByteArray(byte[] byteArray)
        {
            byteResponse = byteArray;
            try
            {

                m_Message = "Sending byte data";
                ShowMessage(m_Message);
                //send data to client

                NetworkStream stream = clientConn.GetStream();
                // No length or terminator is added; the receiver relies on the size sent before.
                stream.Write(byteResponse, 0, byteResponse.Length);

            }
            catch (SocketException exp)
            {
                if (exp.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    ShowMessage("Error, port in use");
                }
            }
        }


        //message end char
        const char END_OF_MESSAGE = (char)3;

        //write a char and end it with unique message signal to a stream
        public void WriteString(Stream n, string s)
        {
            // "run" becomes the bytes 72 00 75 00 6E 00 03 00; GetBytes adds no byte order mark.
            s += new String(END_OF_MESSAGE, 1);
            UnicodeEncoding uni = new UnicodeEncoding();
            byte[] outbuffer = uni.GetBytes(s);
            n.Write(outbuffer, 0, outbuffer.Length);
            n.Flush();
        }


        #endregion

        //set and get serverport
        public int ServerPort
        {
            get { return m_serverPort; }
            // The port is read only in StartServer, so setting it afterwards leaves a running
            // listener unchanged.
            set { m_serverPort = value; }
        }
    }
}
