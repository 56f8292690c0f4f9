// Stand-in for TwoTechLibraryCE.Utility.Functions, the outside library's helpers: only the members
// OSUpdater calls, each doing its work with the framework.
namespace TwoTechLibraryCE.Utility
{
	using System;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Threading;
	using System.Windows.Forms;

	public class Functions
	{
		public class DiskFreeSpace
		{
			public long FreeBytesAvailable;
		}

		/// <summary>The folder of the program's files, with no trailing separator.</summary>
		public string GetAssemblyPath()
		{
			return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
		}

		/// <summary>The form opens at its own Location.</summary>
		public void SetScreenLocation(Form form)
		{
			form.StartPosition = FormStartPosition.Manual;
		}

		/// <summary>The same images, sized for the form's screen.</summary>
		public ImageList ConvertImageList(ImageList list, Form form)
		{
			ImageList converted = new ImageList();
			using (Graphics g = form.CreateGraphics())
				converted.ImageSize = new Size((int)(list.ImageSize.Width * g.DpiX / 96), (int)(list.ImageSize.Height * g.DpiY / 96));
			foreach (Image image in list.Images)
				converted.Images.Add(image);
			return converted;
		}

		/// <summary>Waits Milliseconds while the windows stay painted.</summary>
		public void Delay(int Milliseconds)
		{
			Stopwatch watch = Stopwatch.StartNew();
			do
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			while (watch.ElapsedMilliseconds < Milliseconds);
		}

		/// <summary>The free bytes of the file system that holds Path.</summary>
		public DiskFreeSpace GetDiskFreeSpace(string Path)
		{
			string full = System.IO.Path.GetFullPath(Path.Replace('\\', System.IO.Path.DirectorySeparatorChar));
			DriveInfo holder = null;
			foreach (DriveInfo drive in DriveInfo.GetDrives())
				if (full.StartsWith(drive.RootDirectory.FullName) && (holder == null || drive.RootDirectory.FullName.Length > holder.RootDirectory.FullName.Length))
					holder = drive;
			DiskFreeSpace space = new DiskFreeSpace();
			space.FreeBytesAvailable = holder.AvailableFreeSpace;
			return space;
		}

		/// <summary>Starts File with Arguments and returns its process handle.</summary>
		public IntPtr OpenExternalProgram(string File, string Arguments)
		{
			// Mono parses Arguments shell-style, where a backslash escapes: doubled, it reaches the
			// program as given.
			if (Environment.OSVersion.Platform == PlatformID.Unix)
				Arguments = Arguments.Replace("\\", "\\\\");
			ProcessStartInfo info = new ProcessStartInfo(File, Arguments);
			info.UseShellExecute = false;
			return Process.Start(info).Handle;
		}
	}
}
