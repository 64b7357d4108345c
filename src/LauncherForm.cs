using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The launcher's main window. The update runs on a worker thread, so every public member hands
/// its work to the UI thread. The heading, status line, version and progress bar are painted in
/// OnPaint, so that DrawToBitmap shows them on every runtime; the buttons are controls.
/// </summary>
internal class LauncherForm : Form
{
	/// <summary>
	/// Set by the Play button; the worker waits on it before starting the game.
	/// </summary>
	public readonly ManualResetEvent PlayPressed = new ManualResetEvent(false);

	private readonly Button Pause, Play, Language, Website;
	private string English = "", Russian = "", Version;
	private int Progress = -1;

	public LauncherForm()
	{
		Text = "ValnoLor";
		ClientSize = new Size(560, 196);
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		BackColor = Color.FromArgb(24, 22, 26);
		DoubleBuffered = true;
		// If the executable's icon can't be read, the form keeps the default icon.
		try
		{
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		}
		catch (Exception)
		{
		}
		Website = InstallForm.MakeButton("", new Point(18, 150), 96);
		Website.Click += delegate
		{
			ValnoLorLauncher.OpenSite();
		};
		Language = InstallForm.MakeButton("", new Point(122, 150), 96);
		Language.Click += delegate
		{
			ValnoLorLauncher.ChooseLanguage(!ValnoLorLauncher.IsRussian());
			ShowTexts();
		};
		Pause = InstallForm.MakeButton("", new Point(316, 150), 116);
		Pause.Visible = false;
		Pause.Click += delegate
		{
			// Reset pauses the download after its current read; Set lets it go on.
			if (ValnoLorLauncher.Going.WaitOne(0))
			{
				ValnoLorLauncher.Going.Reset();
			}
			else
			{
				ValnoLorLauncher.Going.Set();
			}
			ShowTexts();
		};
		Play = InstallForm.MakeButton("", new Point(440, 150), 102);
		Play.Enabled = false;
		Play.Click += delegate
		{
			Play.Enabled = false;
			PlayPressed.Set();
		};
		AcceptButton = Play;
		Controls.Add(Website);
		Controls.Add(Language);
		Controls.Add(Pause);
		Controls.Add(Play);
		ShowTexts();
	}

	// Puts every caption in the current language and repaints the rest.
	private void ShowTexts()
	{
		Website.Text = ValnoLorLauncher.T("Website", "Сайт");
		Language.Text = ValnoLorLauncher.IsRussian() ? "English" : "Русский";
		Pause.Text = ValnoLorLauncher.Going.WaitOne(0) ? ValnoLorLauncher.T("Pause", "Пауза") : ValnoLorLauncher.T("Resume", "Продолжить");
		Play.Text = ValnoLorLauncher.T("Play", "Играть");
		Invalidate();
	}

	private void Later(MethodInvoker Work)
	{
		if (!IsDisposed)
		{
			BeginInvoke(Work);
		}
	}

	/// <summary>
	/// Shows a status line. Progress is per mille of the bar, or -1 for no figure.
	/// </summary>
	public void Report(string English, string Russian, int Progress)
	{
		Later(delegate
		{
			this.English = English;
			this.Russian = Russian;
			this.Progress = Progress;
			Invalidate();
		});
	}

	public void Downloading(string Version, long Done, long Total)
	{
		Later(delegate
		{
			English = string.Format("Downloading version {0}: {1:0.0} of {2:0.0} MB", Version, Done / 1048576.0, Total / 1048576.0);
			Russian = string.Format("Скачиваю версию {0}: {1:0.0} из {2:0.0} МБ", Version, Done / 1048576.0, Total / 1048576.0);
			Progress = (int)(1000L * Done / Math.Max(1, Total));
			this.Version = Version;
			Pause.Visible = true;
			Invalidate();
		});
	}

	public void Ready(string Version, string English, string Russian)
	{
		Later(delegate
		{
			this.Version = Version;
			this.English = English;
			this.Russian = Russian;
			Pause.Visible = false;
			Play.Enabled = true;
			Invalidate();
		});
	}

	/// <summary>
	/// Shows the message over the window and returns once the user has closed it.
	/// </summary>
	public void Fail(string Text)
	{
		Invoke((MethodInvoker)delegate
		{
			MessageBox.Show(this, Text, "ValnoLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
		});
	}

	/// <summary>
	/// Closes the window once what is already queued for it has run.
	/// </summary>
	public void CloseLater()
	{
		Later(Close);
	}

	protected override void OnPaint(PaintEventArgs E)
	{
		base.OnPaint(E);
		Graphics g = E.Graphics;
		using (Font heading = new Font("Segoe UI Semibold", 14f))
		using (Font status = new Font("Segoe UI", 10f))
		using (Brush gold = new SolidBrush(Color.FromArgb(232, 196, 120)))
		using (Brush light = new SolidBrush(Color.FromArgb(230, 220, 200)))
		using (Brush dark = new SolidBrush(Color.FromArgb(44, 38, 42)))
		using (Pen border = new Pen(Color.FromArgb(120, 96, 64)))
		{
			g.DrawString("VALNOLOR", heading, gold, 18, 12);
			// The paused state is read from Going itself, so a pause made by anyone shows.
			string line = ValnoLorLauncher.Going.WaitOne(0) ? ValnoLorLauncher.T(English, Russian) : ValnoLorLauncher.T("Paused", "Приостановлено");
			g.DrawString(line, status, light, new RectangleF(18, 54, 524, 24));
			if (Version != null)
			{
				g.DrawString(ValnoLorLauncher.T("Version ", "Версия ") + Version, status, gold, 18, 82);
			}
			Rectangle bar = new Rectangle(18, 116, 524, 14);
			g.FillRectangle(dark, bar);
			if (Progress > 0)
			{
				g.FillRectangle(gold, bar.X, bar.Y, bar.Width * Math.Min(Progress, 1000) / 1000, bar.Height);
			}
			g.DrawRectangle(border, bar);
		}
	}
}
