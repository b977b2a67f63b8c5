/*
 * Captures the primary screen 101 times in a row, saves each frame as a numbered GIF, and prints
 * how long each capture took.
 */
namespace TaxIM.Remote
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Windows.Forms;

	internal class RemoteTools
	{
		public void fullScrCapture()
		{
			for (int i = 0; i < 101; i++)
			{
				DateTime now = DateTime.Now;
				int width = Screen.PrimaryScreen.Bounds.Width;
				int height = Screen.PrimaryScreen.Bounds.Height;
				Bitmap image = new Bitmap(width, height);
				using (Graphics graphics = Graphics.FromImage(image)) 
				{
					graphics.CopyFromScreen(0, 0, 0, 0, new Size(width, height));
				}
				// Each frame is named after the loop index, so the files run from 0.gif to
				// 100.gif.
				image.Save(@"C:\Documents and Settings\Administrator\桌面\screen\" + i + ".gif", ImageFormat.Gif);
				image.Dispose();
				System.Console.WriteLine(DateTime.Now - now);
			}
		}
	}
}
