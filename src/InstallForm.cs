using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal class InstallForm : Form
{
	private readonly TextBox Folder;

	private InstallForm(string Suggested)
	{
		Text = "ValnoLor";
		ClientSize = new Size(520, 176);
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		BackColor = Color.FromArgb(24, 22, 26);
		// If the executable's icon can't be read, the form keeps the default icon.
		try
		{
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		}
		catch (Exception)
		{
		}
		Label heading = new Label();
		heading.Text = "VALNOLOR";
		heading.Font = new Font("Segoe UI Semibold", 14f);
		heading.ForeColor = Color.FromArgb(232, 196, 120);
		heading.Location = new Point(18, 12);
		heading.AutoSize = true;
		Label ask = new Label();
		ask.Text = ValnoLorLauncher.T("Where should the game be installed? It needs about 1.5 GB of free space.", "Куда установить игру? Нужно около 1,5 ГБ свободного места.");
		ask.Font = new Font("Segoe UI", 10f);
		ask.ForeColor = Color.FromArgb(230, 220, 200);
		ask.Location = new Point(18, 52);
		ask.Size = new Size(484, 22);
		Folder = new TextBox();
		Folder.Font = new Font("Segoe UI", 10f);
		Folder.Location = new Point(18, 82);
		Folder.Size = new Size(380, 26);
		Folder.Text = Suggested;
		Button browse = MakeButton(ValnoLorLauncher.T("Browse...", "Обзор..."), new Point(406, 80), 96);
		browse.Click += delegate
		{
			using (FolderBrowserDialog dlg = new FolderBrowserDialog())
			{
				dlg.Description = ValnoLorLauncher.T("The game will be put into an ValnoLor folder inside the folder chosen.", "Игра будет в папке ValnoLor внутри выбранной.");
				dlg.ShowNewFolderButton = true;
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					Folder.Text = WithOwnFolder(dlg.SelectedPath);
				}
			}
		};
		Button install = MakeButton(ValnoLorLauncher.T("Install", "Установить"), new Point(298, 130), 104);
		install.DialogResult = DialogResult.OK;
		Button cancel = MakeButton(ValnoLorLauncher.T("Cancel", "Отмена"), new Point(410, 130), 92);
		cancel.DialogResult = DialogResult.Cancel;
		AcceptButton = install;
		CancelButton = cancel;
		Controls.Add(heading);
		Controls.Add(ask);
		Controls.Add(Folder);
		Controls.Add(browse);
		Controls.Add(install);
		Controls.Add(cancel);
	}

	internal static Button MakeButton(string Caption, Point At, int Width)
	{
		return new Button
		{
			Text = Caption,
			Font = new Font("Segoe UI", 9.5f),
			Location = At,
			Size = new Size(Width, 30),
			FlatStyle = FlatStyle.Flat,
			ForeColor = Color.FromArgb(232, 196, 120),
			BackColor = Color.FromArgb(44, 38, 42),
			FlatAppearance = { BorderColor = Color.FromArgb(120, 96, 64) }
		};
	}

	private static string WithOwnFolder(string Chosen)
	{
		// Removes trailing separators, because GetFileName of "D:\ValnoLor\" is empty and the
		// folder would be added twice.
		string trimmed = Chosen.TrimEnd(Path.DirectorySeparatorChar);
		if (!Path.GetFileName(trimmed).Equals("ValnoLor", StringComparison.OrdinalIgnoreCase))
		{
			// The separator is appended so a drive like "D:" gives "D:\ValnoLor", not the
			// drive-relative "D:ValnoLor".
			return Path.Combine(trimmed + Path.DirectorySeparatorChar, "ValnoLor");
		}
		return trimmed;
	}

	/// <summary>
	/// Shows the dialog until the user gives a usable path or cancels. Returns the full path,
	/// always ending in a ValnoLor folder, or null on Cancel or close.
	/// </summary>
	public static string Ask(string Suggested)
	{
		using (InstallForm form = new InstallForm(Suggested))
		{
			while (form.ShowDialog() == DialogResult.OK)
			{
				// Quotes are stripped so a path pasted as "C:\Games" is accepted.
				string typed = form.Folder.Text.Trim().Trim('"');
				// Length over 3 rejects bare roots like "C:\" and short relative forms.
				// IsPathRooted alone would let "\Games" and "D:Games" through, which GetFullPath
				// puts on the current drive or folder; their root is not the full path's.
				if (typed.Length > 3 && Path.IsPathRooted(typed))
				{
					try
					{
						// GetFullPath throws on illegal characters or unsupported formats. The
						// empty catch then shows the same warning and reopens the dialog.
						string full = Path.GetFullPath(typed);
						if (string.Equals(Path.GetPathRoot(full), Path.GetPathRoot(typed), StringComparison.OrdinalIgnoreCase))
						{
							return WithOwnFolder(full);
						}
					}
					catch (Exception)
					{
					}
				}
				MessageBox.Show(ValnoLorLauncher.T("Please enter a full folder path, for example C:\\Games\\ValnoLor.", "Укажите полный путь к папке, например C:\\Games\\ValnoLor."), "ValnoLor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			return null;
		}
	}
}
