/*
 * Drives the OSUpdater form on Linux under Mono and checks what each button press leaves behind.
 * xUnit builds a new instance for every test, so the constructor lays out a fresh /SystemCF
 * holding the current image and an empty device file, and Dispose removes them again. A test lays
 * out a package with Lay or LayComplete, then calls Press, which clicks a private button through
 * Field and answers each message box from a timer. Assertions then read the status label, the
 * collected dialog texts and the files.
 */
namespace OSUpdaterTests
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;
	using Xunit;

	// The program's own folder is the package folder, as for a user who puts the update beside
	// OSUpdater.exe. /SystemCF holds the current image; the file JET1 stands for the device.
	public class UpdateTests : IDisposable
	{
		/// <summary>
		/// BaseDirectory may or may not end in '/'; trimming and adding one gives a folder prefix
		/// either way, so Package + name is always a full path.
		/// </summary>
		private static readonly string Package = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
		/// <summary>
		/// Every name Dispose deletes from the package folder, including the loader's output and
		/// the config's renamed names; File.Delete does not throw for a file that is not there.
		/// </summary>
		private static readonly string[] PackageFiles = { "INSTALL.config", "LOADEREXE", "OSFILE", "LoaderUpdate.exe", "NK.BIN", "EBOOT.NB0", "FileCopy.txt", "Apps.dll", "FileCopy.F2C", "loader-args.txt", "JET1" };
		private OSUpdater.OSUpdater form = new OSUpdater.OSUpdater();
		/// <summary>
		/// Dialog texts in the order Press answered them; most tests check only Last(), the final
		/// result dialog.
		/// </summary>
		private List<string> messages = new List<string>();
		/// <summary>
		/// Set by the tests that mount a tmpfs, so Dispose unmounts it before deleting the folder.
		/// </summary>
		private bool mounted = false;

		public UpdateTests()
		{
			Directory.CreateDirectory("/SystemCF");
			// Each file's text starts with "old ", so a revert test can tell it from a package
			// file, whose text starts with "new ".
			foreach (string name in new[] { "NK.BIN", "NK.GZ", "InitialFileList.txt" })
				File.WriteAllText("/SystemCF/" + name, "old " + name);
			File.WriteAllText(Package + "JET1", "");
			// The tests expect this file to stay empty when no update was attempted and to read
			// "locked" once one ran, even if it failed.
			Environment.SetEnvironmentVariable("JETT_DEVICE", Package + "JET1");
			// The current OS version the updater compares OSUpdateVersion against: per the tests,
			// package 5.3.3 counts as up to date and 5.3.4 as newer.
			Environment.SetEnvironmentVariable("JETT_NKBIN_VERSION", "0x5010203");
		}

		public void Dispose()
		{
			form.Dispose();
			if (mounted)
				Run("umount", "/SystemCF");
			if (Directory.Exists("/SystemCF"))
				Directory.Delete("/SystemCF", true);
			// The loader is expected to pass through here during an update; deleted in case a
			// failing test left it behind.
			File.Delete("/EBOOT.NB0");
			foreach (string name in PackageFiles)
				File.Delete(Package + name);
		}

		private static void Run(string program, string arguments)
		{
			// Waits for the program to exit, so a mount or chmod is complete before the next step
			// runs.
			Process.Start(program, arguments).WaitForExit();
		}

		// Writes INSTALL.config and the named package files; LOADEREXE records its arguments.
		private void Lay(string version, uint diskSpace, string filesToCopy, params string[] files)
		{
			// FilesToCopy is a colon-terminated list, e.g. "FileCopy.txt:Apps.dll:". The config
			// names NK.BIN and LoaderUpdate.exe, while the package holds OSFILE and LOADEREXE.
			File.WriteAllText(Package + "INSTALL.config", "<configuration><appSettings>"
				+ "<add key=\"OSUpdateVersion\" value=\"" + version + "\"/><add key=\"DiskSpaceRequired\" value=\"" + diskSpace + "\"/>"
				+ "<add key=\"OSFile\" value=\"NK.BIN\"/><add key=\"LoaderUpdater\" value=\"LoaderUpdate.exe\"/>"
				+ "<add key=\"NewLoader\" value=\"EBOOT.NB0\"/><add key=\"FilesToCopy\" value=\"" + filesToCopy + "\"/>"
				+ "</appSettings></configuration>");
			foreach (string name in files)
				File.WriteAllText(Package + name, name == "LOADEREXE" ? "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/loader-args.txt\"\n" : "new " + name);
			// The script needs the execute bit, because the process is started directly rather
			// than through a shell.
			if (files.Contains("LOADEREXE"))
				Run("chmod", "+x " + Package + "LOADEREXE");
		}

		private void LayComplete()
		{
			// Version 5.3.4 is newer than 5.3.3, 1000 bytes fits, and every file the config names
			// is present, so the update goes ahead.
			Lay("5.3.4", 1000, "FileCopy.txt:Apps.dll:", "LOADEREXE", "OSFILE", "EBOOT.NB0", "FileCopy.txt", "Apps.dll");
		}

		private static string Read(string file)
		{
			// Trim drops the newline that echo adds in the loader script.
			return File.ReadAllText(file).Trim();
		}

		// The package is left with its fixed names, as a second run needs it.
		private static void AssertPackageRestored()
		{
			Assert.True(File.Exists(Package + "LOADEREXE"));
			Assert.True(File.Exists(Package + "OSFILE"));
			Assert.False(File.Exists(Package + "LoaderUpdate.exe"));
			Assert.False(File.Exists(Package + "NK.BIN"));
		}

		private object Field(string name)
		{
			// GetField gives null for a name the class lacks, so a misspelled field fails here
			// with a NullReferenceException.
			return typeof(OSUpdater.OSUpdater).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		// Shows the form as the program does, presses the button, and answers each dialog that
		// comes up, Yes to the confirmation when answerYes; returns the status text.
		private string Press(string button, bool answerYes)
		{
			form.Show();
			// A Windows Forms timer ticks through the message loop, so it still fires inside the
			// modal loop of a message box opened by the click. That lets PerformClick, which runs
			// the handler synchronously, return.
			Timer answer = new Timer();
			answer.Interval = 100;
			answer.Tick += delegate
			{
				// Mono's message box keeps its text in msgbox_text.
				foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
					if (box.Modal && box != form && box.DialogResult == DialogResult.None)
					{
						messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
						box.DialogResult = answerYes ? DialogResult.Yes : DialogResult.No;
					}
			};
			answer.Start();
			((Button)Field(button)).PerformClick();
			// Stopped once the click's handler has returned, so no tick answers a later dialog.
			answer.Stop();
			return ((Label)Field("lblUpdateStatus")).Text;
		}

		[Fact]
		public void StartShowsTheReadyWindowAndPicksTheSystemFolder()
		{
			form.Show();
			Assert.Equal("JETT™ OS AutoUpdater 1.1", form.Text);
			Assert.Equal("Ready...", ((Label)Field("lblUpdateStatus")).Text);
			Assert.Equal(5, ((ImageList)Field("LoadingJett")).Images.Count);
			// The backslash path is the form's own, not a Linux path; the tests expect it when
			// /SystemCF exists.
			Assert.Equal("\\SystemCF", Field("sSystemFolderPath"));
			Directory.Delete("/SystemCF", true);
			// The old form is disposed before the field is replaced, so the Dispose method later
			// disposes only the new one.
			form.Dispose();
			form = new OSUpdater.OSUpdater();
			form.Show();
			// With /SystemCF gone, a new form is expected to pick the other folder.
			Assert.Equal("\\系统存储器", Field("sSystemFolderPath"));
		}

		[Fact]
		public void CancelClosesTheWindow()
		{
			Assert.Equal("Ready...", Press("btnDone", false));
			Assert.True(form.IsDisposed);
			Assert.Empty(messages);
		}

		[Fact]
		public void UpdateWithoutConfigReportsMissingFiles()
		{
			Assert.Equal("Missing Files...", Press("btnUpdate", true));
			// The array holds exactly one text, so no confirmation may come before the config
			// check.
			Assert.Equal(new[] { "INSTALL.config is missing. Please make sure you have the complete installation package." }, messages);
		}

		[Fact]
		public void UpdateAnsweredNoTouchesNothing()
		{
			LayComplete();
			// Answering No must leave the buttons enabled, the package unrenamed and the device
			// file empty.
			Assert.Equal("Ready...", Press("btnUpdate", false));
			Assert.True(((Button)Field("btnUpdate")).Enabled);
			Assert.True(((Button)Field("btnDone")).Enabled);
			Assert.True(File.Exists(Package + "LOADEREXE"));
			Assert.Equal("old NK.BIN", Read("/SystemCF/NK.BIN"));
			Assert.Equal("", Read(Package + "JET1"));
		}

		[Fact]
		public void UpdateOfTheSameVersionSaysUpToDate()
		{
			// 0x5010203 reads as 5, 01 + 02, 03
			Lay("5.3.3", 1000, "Apps.dll:", "LOADEREXE", "OSFILE", "EBOOT.NB0", "Apps.dll");
			Assert.Equal("Your system is up-to-date.", Press("btnUpdate", true));
			Assert.Equal("Done", ((Button)Field("btnDone")).Text);
			Assert.Equal("You have the latest version\nof the OS", messages.Last());
			Assert.True(File.Exists(Package + "LOADEREXE"));
		}

		[Fact]
		public void UpdateWithoutEnoughSpaceStops()
		{
			// The 1m tmpfs over /SystemCF hides the constructor's files, and 2000000 asks for more
			// than the 1,048,576 bytes it holds.
			Run("mount", "-t tmpfs -o size=1m tmpfs /SystemCF");
			mounted = true;
			Lay("5.3.4", 2000000, "Apps.dll:", "LOADEREXE", "OSFILE", "EBOOT.NB0", "Apps.dll");
			Assert.Equal("Not enough space in your system", Press("btnUpdate", true));
			Assert.Equal("You do not have enough space in your SystemCF. Please clear some disk space and try again.", messages.Last());
			Assert.True(File.Exists(Package + "LOADEREXE"));
		}

		[Fact]
		public void UpdateOfAnIncompletePackageListsWhatIsMissing()
		{
			Lay("5.3.4", 1000, "FileCopy.txt:Apps.dll:", "LOADEREXE", "FileCopy.txt");
			Assert.Equal("Missing Files...", Press("btnUpdate", true));
			// The expected order is the missing FilesToCopy entries first, then the OS file and
			// then the loader; FileCopy.txt and LOADEREXE are present, so they are not listed.
			Assert.EndsWith("for the update.\n\nApps.dll\nOS File\nEBOOT.NB0", messages.Last());
			Assert.True(File.Exists(Package + "LOADEREXE"));
			Assert.False(File.Exists(Package + "LoaderUpdate.exe"));
			Assert.Equal("", Read(Package + "JET1"));
		}

		[Fact]
		public void UpdateOfACompletePackageInstallsTheNewOS()
		{
			LayComplete();
			Assert.Equal("Process complete.", Press("btnUpdate", true));
			// The backslash reaches the script because the stub's OpenExternalProgram doubles
			// backslashes on Unix.
			Assert.Equal("\\EBOOT.NB0 FlashTheLoaderScotTy", Read(Package + "loader-args.txt"));
			Assert.False(File.Exists("/EBOOT.NB0"));
			// The ordinal sort makes the comparison independent of directory order; NK.GZ and
			// InitialFileList.txt must be gone.
			Assert.Equal(new[] { "Apps.dll", "FileCopy.F2C", "FileCopy.txt", "NK.BIN" }, Directory.GetFiles("/SystemCF").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
			Assert.Equal("new OSFILE", Read("/SystemCF/NK.BIN"));
			Assert.Equal("new FileCopy.txt", Read("/SystemCF/FileCopy.F2C"));
			Assert.Equal("locked", Read(Package + "JET1"));
			AssertPackageRestored();
			Assert.False(((Button)Field("btnUpdate")).Visible);
			Assert.Equal("Done", ((Button)Field("btnDone")).Text);
			// Skip(1) passes over the confirmation; no other dialog may appear.
			Assert.Empty(messages.Skip(1));
		}

		[Fact]
		public void DoneAfterAnUpdateAsksForAPowerCycleAndCloses()
		{
			LayComplete();
			Assert.Equal("Process complete.", Press("btnUpdate", true));
			Press("btnDone", true);
			Assert.Equal("To complete the update process, remove all power from the JETT for 5 seconds now and then reapply power.", messages.Last());
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void UpdateWhoseCopyFailsVerificationReverts()
		{
			// FileCopy.F2C in the package differs in size from the system folder's FileCopy.txt,
			// which overwrites it.
			File.WriteAllText("/SystemCF/FileCopy.txt", "the system folder's own list");
			// The config lists only FileCopy.F2C, so the copy check is the only thing that can
			// fail.
			Lay("5.3.4", 1000, "FileCopy.F2C:", "LOADEREXE", "OSFILE", "EBOOT.NB0", "FileCopy.F2C");
			Assert.Equal("Update Failed.", Press("btnUpdate", true));
			Assert.Equal("For one or more reasons, your update could not be completed. Please reboot and try again.", messages.Last());
			Assert.False(File.Exists("/EBOOT.NB0"));
			Assert.Equal("old NK.BIN", Read("/SystemCF/NK.BIN"));
			Assert.Equal("old NK.GZ", Read("/SystemCF/NK.GZ"));
			Assert.Equal("old InitialFileList.txt", Read("/SystemCF/InitialFileList.txt"));
			// The device is expected to be locked again even after a failed update.
			Assert.Equal("locked", Read(Package + "JET1"));
			AssertPackageRestored();
		}

		[Fact]
		public void UpdateWhoseCopyFillsTheSystemFolderReverts()
		{
			// The config asks for less room than Apps.dll takes.
			Run("mount", "-t tmpfs -o size=1m tmpfs /SystemCF");
			mounted = true;
			// The tmpfs hides the constructor's NK.BIN, so it is written again inside the mount
			// for the revert check.
			File.WriteAllText("/SystemCF/NK.BIN", "old NK.BIN");
			Lay("5.3.4", 1000, "Apps.dll:", "LOADEREXE", "OSFILE", "EBOOT.NB0");
			// 2,000,000 zero bytes cannot fit in the 1m tmpfs, so the copy itself must fail after
			// the space check passed.
			File.WriteAllBytes(Package + "Apps.dll", new byte[2000000]);
			Assert.Equal("Update Failed.", Press("btnUpdate", true));
			Assert.Equal("old NK.BIN", Read("/SystemCF/NK.BIN"));
			Assert.Equal("locked", Read(Package + "JET1"));
			// After a failed copy the update button is expected to stay enabled for another try.
			Assert.True(((Button)Field("btnUpdate")).Enabled);
			AssertPackageRestored();
		}

		[Fact]
		public void UpdateRefusedTheUnlockStops()
		{
			// Without the device file, the unlock step is expected to fail before anything is
			// copied.
			File.Delete(Package + "JET1");
			LayComplete();
			Assert.Equal("System Files Error", Press("btnUpdate", true));
			Assert.Equal("System files could not be unlocked. Try again.", messages.Last());
			AssertPackageRestored();
			Assert.Equal("old NK.BIN", Read("/SystemCF/NK.BIN"));
			Assert.False(File.Exists("/SystemCF/Apps.dll"));
		}
	}
}
