namespace OSUpdaterTests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;
	using Xunit;

	// The program's own folder is the package folder, as for a user who puts the update beside
	// OSUpdater.exe.
	public class UpdateTests : IDisposable
	{
		private static readonly string Package = AppDomain.CurrentDomain.BaseDirectory;
		private OSUpdater.OSUpdater form = new OSUpdater.OSUpdater();
		private List<string> messages = new List<string>();

		public UpdateTests()
		{
			Directory.CreateDirectory("/SystemCF");
		}

		public void Dispose()
		{
			form.Dispose();
			File.Delete(Package + "INSTALL.config");
		}

		private object Field(string name)
		{
			return typeof(OSUpdater.OSUpdater).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		// Shows the form as the program does, presses the button, and answers each dialog that
		// comes up, Yes to the confirmation when answerYes; returns the status text.
		private string Press(string button, bool answerYes)
		{
			form.Show();
			Timer answer = new Timer();
			answer.Interval = 100;
			answer.Tick += delegate
			{
				foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
					if (box.Modal && box != form && box.DialogResult == DialogResult.None)
					{
						messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
						box.DialogResult = answerYes ? DialogResult.Yes : DialogResult.No;
					}
			};
			answer.Start();
			((Button)Field(button)).PerformClick();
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
			Assert.Equal("\\SystemCF", Field("sSystemFolderPath"));
			Directory.Delete("/SystemCF", true);
			form.Dispose();
			form = new OSUpdater.OSUpdater();
			form.Show();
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
			Assert.Equal(new[] { "INSTALL.config is missing. Please make sure you have the complete installation package." }, messages);
		}
	}
}
