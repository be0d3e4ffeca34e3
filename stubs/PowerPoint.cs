// A stand-in for PowerPoint, a host program that these machines lack, with only the members that PptServer calls.
// A presentation is a plain text file, one line a slide, the line being that slide's notes. No slide content
// is rendered: each slide is saved as a blank white picture. What a viewer would see is printed on standard output.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace Microsoft.Office.Core
{
	public enum MsoTriState { msoTrue = -1 }
}

namespace PowerPoint
{
	using Microsoft.Office.Core;

	public enum PpSaveAsFileType { ppSaveAsJPG = 17 }

	public class ApplicationClass
	{
		public Presentations Presentations = new Presentations();

		public void Activate()
		{
		}

		public void Quit()
		{
			Console.WriteLine("PowerPoint: closed");
		}
	}

	public class Presentations
	{
		public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
		{
			return new Presentation(File.ReadAllLines(FileName));
		}
	}

	public class Presentation
	{
		public Slides Slides;
		public SlideShowSettings SlideShowSettings;

		public Presentation(string[] notes)
		{
			Slides = new Slides(notes);
			SlideShowSettings = new SlideShowSettings(notes.Length);
		}

		//writes each slide as <FileName>\Slide<N>.jpg, 720 x 540
		public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
		{
			Directory.CreateDirectory(FileName);
			for (int i = 1; i <= Slides.Count; i++)
			{
				using (Bitmap slide = new Bitmap(720, 540))
				{
					using (Graphics g = Graphics.FromImage(slide))
						g.Clear(Color.White);
					slide.Save(FileName + "\\Slide" + i + ".jpg", ImageFormat.Jpeg);
				}
			}
		}
	}

	public class Slides
	{
		private readonly string[] notes;

		public Slides(string[] notes)
		{
			this.notes = notes;
		}

		public int Count
		{
			get { return notes.Length; }
		}

		//1-based, as in PowerPoint
		public Slide this[int index]
		{
			get { return new Slide(notes[index - 1]); }
		}
	}

	public class Slide
	{
		public NotesPage NotesPage;

		public Slide(string notes)
		{
			NotesPage = new NotesPage(notes);
		}
	}

	public class NotesPage
	{
		public Shapes Shapes = new Shapes();

		public NotesPage(string notes)
		{
			//placeholder 1 of a notes page is the slide image, placeholder 2 its notes body
			Shapes.Placeholders = new Placeholders(new Shape(null), new Shape(notes));
		}
	}

	public class Shapes
	{
		public Placeholders Placeholders;
	}

	public class Placeholders
	{
		private readonly Shape[] shapes;

		public Placeholders(params Shape[] shapes)
		{
			this.shapes = shapes;
		}

		//1-based, as in PowerPoint
		public Shape this[int index]
		{
			get { return shapes[index - 1]; }
		}
	}

	public class Shape
	{
		public TextFrame TextFrame = new TextFrame();

		public Shape(string text)
		{
			TextFrame.TextRange.Text = text;
		}
	}

	public class TextFrame
	{
		public TextRange TextRange = new TextRange();
	}

	public class TextRange
	{
		public string Text;
	}

	public class SlideShowSettings
	{
		private readonly int slideCount;

		public SlideShowSettings(int slideCount)
		{
			this.slideCount = slideCount;
		}

		public SlideShowWindow Run()
		{
			return new SlideShowWindow(slideCount);
		}
	}

	public class SlideShowWindow
	{
		public SlideShowView View;
		public float Width = 720;
		public float Height = 540;

		public SlideShowWindow(int slideCount)
		{
			View = new SlideShowView(slideCount);
		}
	}

	public class SlideShowView
	{
		private readonly int slideCount;
		private int slide;

		public SlideShowView(int slideCount)
		{
			this.slideCount = slideCount;
			Show(1);
		}

		public void First()
		{
			Show(1);
		}

		public void Next()
		{
			Show(Math.Min(slide + 1, slideCount));
		}

		public void Previous()
		{
			Show(Math.Max(slide - 1, 1));
		}

		public void Exit()
		{
			Console.WriteLine("PowerPoint: slide show ended");
		}

		public void DrawLine(float BeginX, float BeginY, float EndX, float EndY)
		{
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "PowerPoint: line ({0:0.#}, {1:0.#}) to ({2:0.#}, {3:0.#}) on slide {4}",
				BeginX, BeginY, EndX, EndY, slide));
		}

		private void Show(int number)
		{
			slide = number;
			Console.WriteLine("PowerPoint: slide " + slide + " of " + slideCount);
		}
	}
}
