/*
 * A small window starts a RemoteServer on the typed port and acts on each text message the server
 * raises. Because the handler runs through Invoke, the client's reading thread waits until it
 * returns, so the "stroke" and "file" branches can read their follow-up strings from the same
 * stream. "open" must come before "run" and "stroke": it sets pp, thumbWidth and thumbHeight,
 * which those branches use. It also sends the client the slide count and then, for each slide, a
 * size, the image bytes and the notes text.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace PptServer
{
    using System.Net.Sockets;
	using System.IO;
    using System.Drawing.Imaging;

    using PowerPoint;
	using Microsoft.Office.Core;

	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button cmdExit;
		private System.Windows.Forms.TextBox txtInfo;
		private System.Windows.Forms.Button cmdStart;
        private System.Windows.Forms.Button cmdClear;
		private System.Windows.Forms.Label lblServerPort;
		private System.Windows.Forms.TextBox txtServerPort;

        /// <summary>
        /// Created by the "open" command and quit on "exit" or when the form is disposed.
        /// </summary>
        private PowerPoint.ApplicationClass pptApp;
		private PowerPoint.Presentation pp;
		private PowerPoint.SlideShowWindow slideShow;
		/// <summary>
		/// Set during "open" from the first exported slide and used by "stroke" to map thumbnail
		/// points back to slide-show points.
		/// </summary>
		private float thumbWidth;
		private float thumbHeight; 

		private RemoteServer remoteServer;

		private System.ComponentModel.Container components = null;

		public Form1()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if (components != null)
					components.Dispose();
				if (pptApp != null)
					pptApp.Quit();
				
			}
			
			base.Dispose(disposing);
			
		}
		private void InitializeComponent()
		{
			this.txtInfo = new System.Windows.Forms.TextBox();
			this.cmdExit = new System.Windows.Forms.Button();
			this.cmdStart = new System.Windows.Forms.Button();
			this.cmdClear = new System.Windows.Forms.Button();
			this.lblServerPort = new System.Windows.Forms.Label();
			this.txtServerPort = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// txtInfo
			// 
			this.txtInfo.Location = new System.Drawing.Point(8, 8);
			this.txtInfo.Multiline = true;
			this.txtInfo.Name = "txtInfo";
			this.txtInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtInfo.Size = new System.Drawing.Size(296, 12);
			this.txtInfo.TabIndex = 0;
			this.txtInfo.Text = "";
			this.txtInfo.Visible = false;
			// 
			// cmdExit
			// 
			this.cmdExit.Location = new System.Drawing.Point(192, 60);
			this.cmdExit.Name = "cmdExit";
			this.cmdExit.Size = new System.Drawing.Size(88, 23);
			this.cmdExit.TabIndex = 1;
			this.cmdExit.Text = "Exit";
			this.cmdExit.Click += new System.EventHandler(this.cmdExit_Click);
			// 
			// cmdStart
			// 
			this.cmdStart.Location = new System.Drawing.Point(8, 60);
			this.cmdStart.Name = "cmdStart";
			this.cmdStart.Size = new System.Drawing.Size(84, 23);
			this.cmdStart.TabIndex = 2;
			this.cmdStart.Text = "StartServer";
			this.cmdStart.Click += new System.EventHandler(this.cmdStart_Click);
			// 
			// cmdClear
			// 
			this.cmdClear.Location = new System.Drawing.Point(96, 60);
			this.cmdClear.Name = "cmdClear";
			this.cmdClear.Size = new System.Drawing.Size(88, 23);
			this.cmdClear.TabIndex = 3;
			this.cmdClear.Text = "Clear";
			this.cmdClear.Click += new System.EventHandler(this.cmdClear_Click);
			// 
			// lblServerPort
			// 
			this.lblServerPort.Location = new System.Drawing.Point(8, 32);
			this.lblServerPort.Name = "lblServerPort";
			this.lblServerPort.Size = new System.Drawing.Size(84, 16);
			this.lblServerPort.TabIndex = 4;
			this.lblServerPort.Text = "Server Port:";
			// 
			// txtServerPort
			// 
			this.txtServerPort.Location = new System.Drawing.Point(96, 28);
			this.txtServerPort.Name = "txtServerPort";
			this.txtServerPort.Size = new System.Drawing.Size(88, 20);
			this.txtServerPort.TabIndex = 5;
			this.txtServerPort.Text = "8000";
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(308, 93);
			this.Controls.Add(this.txtServerPort);
			this.Controls.Add(this.lblServerPort);
			this.Controls.Add(this.cmdClear);
			this.Controls.Add(this.cmdStart);
			this.Controls.Add(this.cmdExit);
			this.Controls.Add(this.txtInfo);
			this.Name = "Form1";
			this.Text = "Remote Server";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}

		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void cmdExit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
			if (remoteServer!=null)
				remoteServer.StopServer();
		}

		private void cmdStart_Click(object sender, System.EventArgs e)
		{
			// Disabled so a second click cannot start a second listener on the same port; a port
			// text that is not a number makes int.Parse throw.
			cmdStart.Enabled = false;
			
			remoteServer = new RemoteServer(int.Parse(txtServerPort.Text));
			remoteServer.StartServer();
			remoteServer.MessageReceived += new RemoteServer.EventDelegate(RemoteServer_MessageReceived);
		}

		private void RemoteServer_MessageReceived(object sender, RemoteServerEventArgs e)
		{
			// Invoke is synchronous, so the server thread stays blocked until this handler
			// finishes.
			if (InvokeRequired) //the server raises its messages on its own threads
			{
				Invoke(new RemoteServer.EventDelegate(RemoteServer_MessageReceived), sender, e);
				return;
			}
			//display message received
			txtInfo.Text = txtInfo.Text + e.message + "\r\n";
		 
			// Only this command is compared after trimming trailing whitespace; the others must
			// match exactly.
			if(e.message.TrimEnd(null) == "open")
			{
				//open ppt
				pptApp =  new PowerPoint.ApplicationClass();
                string fileNameOut = "C:\\fyp_presentation.ppt";
               
                pptApp.Activate();
				MsoTriState True = MsoTriState.msoTrue;
				pp = pptApp.Presentations.Open(fileNameOut,True,True,True);
				// The loop below reads the exported images from this folder as Slide1.jpg,
				// Slide2.jpg and so on.
				pp.SaveAs(@"C:\test",PowerPoint.PpSaveAsFileType.ppSaveAsJPG,True);

				//send number of slides to client
				int slideCount = pp.Slides.Count;
				string path = @"C:\test\Slide";
				remoteServer.SendMessage(slideCount.ToString());
				thumbHeight = 170;
				Image orgImage1 = Image.FromFile(path + "1.jpg");
				// The width keeps the slide's aspect ratio at a height of 170, e.g. a 960x720
				// export gives 170*960/720 = 226.67, cast to 226 when thumbnailing.
				thumbWidth = thumbHeight*orgImage1.Width/orgImage1.Height;
				  
				for(int i = 1 ; i <= slideCount ; i++)
				{
					Image orgImage = Image.FromFile(path + i + ".jpg");
				    //resize image and save to memory
					Image thumbImage = orgImage.GetThumbnailImage((int) thumbWidth,(int) thumbHeight,new Image.GetThumbnailImageAbort(ThumbnailCallback), IntPtr.Zero);
					MemoryStream ms = new MemoryStream();
					thumbImage.Save(ms, ImageFormat.Jpeg);	
					// Copying into an exact-length array makes the size sent first match the bytes
					// sent next, so the client knows where the image ends.
					byte[] data = new byte[ms.Length];
					ms.Position=0;
					ms.Read(data,0,(int)ms.Length);

					remoteServer.SendMessage(data.Length.ToString());

				    //send slide image
					remoteServer.SendByteArray(data);
					//slide notes

					remoteServer.SendMessage(pp.Slides[i].NotesPage.Shapes.Placeholders[2].TextFrame.TextRange.Text);
					ms.Close();
					orgImage.Dispose();
					orgImage1.Dispose();
					//close memory and free resources
					thumbImage.Dispose();
			    }
			}
			if(e.message == "run"&&pp!=null)
			{
				//run slide show
		    	slideShow = pp.SlideShowSettings.Run();
			    slideShow.View.First();
            }
			if(e.message == "next"&&slideShow!=null)
				slideShow.View.Next();

            if (e.message == "previous"&&slideShow!=null)
                slideShow.View.Previous();
            if (e.message == "quit"&&slideShow!=null)
                slideShow.View.Exit();
			if(e.message == "stroke"&&slideShow!=null)
			{
				//get data stream
               NetworkStream stream = remoteServer.clientConn.GetStream();
				
               string data;

               string strSplitValue = ",";
               char[] delimiter = strSplitValue.ToCharArray();
              
               data = remoteServer.ReadString(stream);

               data = string.Format("{0}", data);

               string[] split = data.Split(delimiter);

               //convert coordinates on the thumbnail to the slide show width and height
		     
			   float mx, my; 
			   float x1, x2, y1, y2;
			   int stop;
				  
			   // Slide-show coordinates the thumbnail points are scaled into.
			   float rw = 720;
			   float rh = 540;

				//for debug
                txtInfo.Text = txtInfo.Text + "slideshow width" + Convert.ToString(slideShow.Width) + "\r\n";
				txtInfo.Text = txtInfo.Text + "slideshow height" + Convert.ToString(slideShow.Height) + "\r\n";
						
				 

				mx=rw/thumbWidth;
				my=rh/thumbHeight;

				// Element 0 is skipped, elements 1 and 2 are the first point, and later elements
				// are x,y pairs. The loop stops two entries before the end. For example,
				// "s,10,20,30,40,50,60," splits into 8 parts, so stop is 7, i takes the values 3
				// and 5, and two lines are drawn.
				stop = split.GetLength(0)-1;
			
			   if(split.GetLength(0)>=3)
			   {
				    txtInfo.Text = txtInfo.Text + " x1 " + Convert.ToDouble(split[1]) + " y1 " + Convert.ToDouble(split[2])
										      +  "\r\n";
					x1 = mx*(float)Convert.ToDouble(split[1]);
					y1 = my*(float)Convert.ToDouble(split[2]);
					txtInfo.Text = txtInfo.Text + " xScale " + Convert.ToString(mx);
				    txtInfo.Text = txtInfo.Text + " yScale " + Convert.ToString(my);
					txtInfo.Text = txtInfo.Text + " x1 " + Convert.ToString(x1) + " y1 " + Convert.ToString(y1)
											  + "\r\n"; 
				   for(int i = 3; i < stop-1;i=i+2)
				    {
					    // Later coordinates are parsed as whole numbers, unlike the first point.
					    x2 = mx * Convert.ToInt32(split[i]);
					    y2 = my * Convert.ToInt32(split[i+1]);

						// Each segment starts at the previous end point, so the points form one
						// connected stroke.
						slideShow.View.DrawLine(x1,y1,x2,y2);
						
						x1 = x2;
						y1 = y2;
					}
                 }
               }
			
			if(e.message == "file")
			{
				//get data stream
				NetworkStream stream = remoteServer.clientConn.GetStream();

                string text;
				string data;

				string strSplitValue = "\\";
                char[] delimiter = strSplitValue.ToCharArray();
                
               data = remoteServer.ReadString(stream);

               data = string.Format("{0}", data);
			   string[] split = data.Split(delimiter);
				int splitNum = split.GetLength(0);

			  // The last backslash-separated part is the file name; the file is still written to
			  // the fixed path below.
			  text = split[splitNum-1];


			   data = remoteServer.ReadString(stream);
               data = string.Format("{0}", data);

               // The next string gives the exact byte count, and readFile keeps reading until it
               // has that many bytes.
               int fileSize = Convert.ToInt32(data);

              byte[] tempbuf = remoteServer.readFile(stream,fileSize);
              if (tempbuf == null) //the client left before the whole file came: the earlier upload stays
                  return;
              
              // FileMode.Create replaces any earlier presentation, which the next "open" then
              // loads.
              FileStream outstr = new FileStream("C:\\fyp_presentation.ppt",
                        FileMode.Create);

              outstr.Write( tempbuf,0,tempbuf.Length);

              outstr.Close();
            }

			  if(e.message == "exit"&&pptApp!=null)
				pptApp.Quit();
			
		}

		private void cmdClear_Click(object sender, System.EventArgs e)
		{
			txtInfo.Text = string.Empty;
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
		}

        public bool ThumbnailCallback()
        {
            return true;
        }
    }
}
