// Stand-in for TwoTechLibraryCE.Windows.FormControls.Message, the outside library's status popup:
// a small window over its owner that shows the message and cycles through the list's images.
namespace TwoTechLibraryCE.Windows.FormControls
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class Message : Form
	{
		private Form owner;
		private PictureBox picture = new PictureBox();
		private Label text = new Label();
		private Timer animation = new Timer();
		private int frame = 0;
		public ImageList ImageList;

		public Message(Form Owner)
		{
			owner = Owner;
			FormBorderStyle = FormBorderStyle.FixedSingle;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			ClientSize = new Size(200, 48);
			picture.Location = new Point(8, 8);
			picture.Size = new Size(32, 32);
			text.Location = new Point(48, 8);
			text.Size = new Size(144, 32);
			Controls.Add(picture);
			Controls.Add(text);
			animation.Interval = 200;
			animation.Tick += new EventHandler(animation_Tick);
		}

		public string SetMessage
		{
			set { text.Text = value; }
		}

		public void DisplayForm()
		{
			Location = new Point(owner.Left + (owner.Width - Width) / 2, owner.Top + (owner.Height - Height) / 2);
			animation_Tick(null, EventArgs.Empty);
			animation.Start();
			Show(owner);
			Refresh();
		}

		public void RemoveForm()
		{
			animation.Stop();
			Close();
		}

		private void animation_Tick(object sender, EventArgs e)
		{
			if (ImageList != null && ImageList.Images.Count > 0)
				picture.Image = ImageList.Images[frame++ % ImageList.Images.Count];
		}
	}
}
