// Stand-in for TwoTechLibraryCE.Utility.Functions, the outside library's helpers: only the members
// OSUpdater calls, each doing its work with the framework.
namespace TwoTechLibraryCE.Utility
{
	using System;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Runtime.InteropServices;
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

		// The C library's struct statvfs on 64-bit Linux: the fields read, then the rest.
		[StructLayout(LayoutKind.Sequential)]
		private struct StatVfs
		{
			public ulong f_bsize, f_frsize, f_blocks, f_bfree, f_bavail;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
			public ulong[] rest;
		}

		[DllImport("libc")]
		private static extern int statvfs(string path, out StatVfs buf);

		/// <summary>The free bytes of the file system that holds Path, 0 where there is no Path.</summary>
		public DiskFreeSpace GetDiskFreeSpace(string Path)
		{
			StatVfs stat;
			statvfs(Path.Replace('\\', '/'), out stat);
			DiskFreeSpace space = new DiskFreeSpace();
			space.FreeBytesAvailable = (long)(stat.f_bavail * stat.f_frsize);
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
