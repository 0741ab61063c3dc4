/*
 * Builds every window of the admin tool in code through the ViewParts helpers: each form gets one
 * panel that fills it, and list boxes show data.dp8 lines as "id text" strings that ViewParts.id
 * parses back. Dialogs record the user's choice in a field, such as the button pushed, a new
 * folder chosen, a user changed or a reboot needed, which the caller reads after the dialog
 * closes. MainView reads data.dp8 once when built and calls into DlManApp for every action, then
 * asks the app to rebuild it after changes. ProgressView is shown modally while a worker thread
 * runs, and passes the worker's updates to its own thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// DlMan's views; their controls are built here in code.
namespace dlman
{
	static class ViewParts
	{
		public const string app_title = "デイジーポッド８管理者用設定";

		// A panel filling the form, its controls in a row that wraps.
		public static FlowLayoutPanel panel(Form form, string text, int width, int height)
		{
			// AutoScroll lets rows that wrap past the client size stay reachable.
			FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
			form.Text = text;
			form.ClientSize = new Size(width, height);
			form.StartPosition = FormStartPosition.CenterScreen;
			form.Controls.Add(panel);
			return panel;
		}

		public static void button(Control parent, string text, EventHandler click)
		{
			Button button = new Button { Text = text, AutoSize = true };
			button.Click += click;
			parent.Controls.Add(button);
		}

		public static Label label(Control parent, string text, int width)
		{
			// A width of 0 turns on AutoSize, so the label fits its text.
			Label label = new Label { Text = text, Width = width, AutoSize = width == 0 };
			parent.Controls.Add(label);
			return label;
		}

		// A line of data.dp8 as a list item: "book_id title" (or "local_user_id login_id").
		public static string item(string[] line)
		{
			return line[1] + " " + line[2];
		}

		public static int id(object item)
		{
			// Only the first space-delimited field is read, so titles with spaces are fine: "102
			// さんすう 1" gives 102. A non-numeric first field makes int.Parse throw FormatException.
			return int.Parse(((string)item).Split(' ')[0]);
		}

		public static T list<T>(Control parent, IEnumerable<string[]> lines, int width, int height) where T : ListBox, new()
		{
			T list = new T { Width = width, Height = height };
			list.Items.AddRange(lines.Select(item).ToArray());
			parent.Controls.Add(list);
			return list;
		}
	}

	public class AdminSetupView : Form
	{
		/// <summary>
		/// Stays -1 when the form is closed without one of its buttons.
		/// </summary>
		private int pushed_button = -1;

		public AdminSetupView()
		{
			FlowLayoutPanel panel = ViewParts.panel(this, ViewParts.app_title, 420, 40);
			string[] labels = { "終了", "管理者用設定を開始", "共有の設定を解除" };
			for (int i = 0; i < labels.Length; i++) {
				// A copy for each iteration, so each handler stores its own index: 0, 1 or 2 in
				// the order of labels.
				int button = i;
				ViewParts.button(panel, labels[i], (s, e) => { pushed_button = button; Close(); });
			}
		}

		public int getPushedButton()
		{
			return pushed_button;
		}
	}

	public class SelectInitializationView : Form
	{
		private bool new_folder_selected_p;

		public SelectInitializationView()
		{
			FlowLayoutPanel panel = ViewParts.panel(this, "データフォルダの選択", 460, 40);
			ViewParts.button(panel, "新しいデータフォルダを作成", (s, e) => {
				new_folder_selected_p = true;
				// Setting DialogResult closes a modal form; the existing-folder and cancel buttons
				// leave the flag false.
				DialogResult = DialogResult.OK;
			});
			ViewParts.button(panel, "既存のデータフォルダを選択", (s, e) => DialogResult = DialogResult.OK);
			ViewParts.button(panel, "キャンセル", (s, e) => DialogResult = DialogResult.Cancel);
		}

		public bool newFolderSelectedP()
		{
			return new_folder_selected_p;
		}
	}

	public class ProgressView : Form
	{
		private Label message;
		private ProgressBar bar = new ProgressBar { Width = 360 };

		public ProgressView(DlManApp app, int max)
		{
			FlowLayoutPanel panel = ViewParts.panel(this, ViewParts.app_title, 380, 60);
			// With no control box the user can't close the view; only progressFinished does.
			ControlBox = false;
			message = ViewParts.label(panel, "処理中です。", 360);
			// max is the number of steps setProgressStep counts up to.
			bar.Maximum = max;
			panel.Controls.Add(bar);
			// The worker starts only once the view is shown, and clearProgressThread runs whenever
			// it closes.
			Shown += (s, e) => app.startProgressThread();
			FormClosing += (s, e) => app.clearProgressThread();
		}

		// The worker thread calls these, so each runs on the view's own thread.
		private void run(Action action)
		{
			if (InvokeRequired) {
				// Invoke waits until the action has run on the view's thread, so the worker stays
				// in step with the bar.
				Invoke(action);
			} else {
				action();
			}
		}

		public void setProgressStep(int step)
		{
			run(() => bar.Value = step);
		}

		public void progressFinished()
		{
			run(Close);
		}

		public void setMarquee()
		{
			run(() => bar.Style = ProgressBarStyle.Marquee);
		}

		public void setupForPortableDataImport()
		{
			setMarquee();
			run(() => message.Text = "持ち出しデータを読み込んでいます。");
		}
	}

	public unsafe class MainView : Form
	{
		private DlManApp app;
		private TabControl tabs = new TabControl { Width = 620, Height = 260 };

		public MainView(DlManApp app)
		{
			this.app = app;
			FlowLayoutPanel panel = ViewParts.panel(this, ViewParts.app_title, 640, 420);
			// The signed-in login id, or a placeholder when no user line matches.
			ViewParts.label(panel, "利用者: " + (app.currentLoginId() ?? "なし") + "　データフォルダ: " + app.rootPath(), 620);
			ViewParts.label(panel, "ID", 0);
			TextBox login_id = new TextBox();
			panel.Controls.Add(login_id);
			ViewParts.label(panel, "パスワード", 0);
			TextBox password = new TextBox { PasswordChar = '*' };
			panel.Controls.Add(password);
			ViewParts.button(panel, "サインイン", (s, e) => {
				if (!app.login(login_id.Text, password.Text)) {
					MessageBox.Show("サインインに失敗しました。", Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				// The view is rebuilt even after a failed sign-in.
				changed();
			});
			panel.Controls.Add(tabs);

			FlowLayoutPanel online_page = tab("オンライン");
			// Items follow the online lines in file order, so a checked index is the same index
			// dlman_server_download_zip_unzip looks up.
			CheckedListBox online = ViewParts.list<CheckedListBox>(online_page, app.dataLines("online"), 600, 190);
			ViewParts.button(online_page, "一覧取得", (s, e) => {
				if (!app.getOnlineBookList()) {
					MessageBox.Show("一覧の取得に失敗しました。", Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				changed();
			});
			ViewParts.button(online_page, "ダウンロード", (s, e) => {
				int[] index = online.CheckedIndices.Cast<int>().ToArray();
				// fixed keeps the array in place while downloadTitles uses the pointer; the call
				// returns only after the work ends.
				fixed (int* p = index) {
					if (!app.downloadTitles(index.Length, p)) {
						MessageBox.Show("ダウンロードに失敗しました。", Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
				}
				changed();
			});
			// Tabs are in order: online at 0, the bookshelf at 1, then one tab for each shelf line
			// from 2.
			List<string[]> books = app.dataLines("book");
			ViewParts.list<ListBox>(tab("本だな"), books, 600, 220);
			foreach (string[] shelf in app.dataLines("shelf")) {
				string[] ids = shelf[2].Split(',');
				// A shelf's ids are comma-separated; ids with no book line are left out of its
				// tab.
				ViewParts.list<ListBox>(tab(shelf[1]), ids.Select(i => books.FirstOrDefault(b => b[1] == i)).Where(b => b != null), 600, 220);
			}

			ViewParts.button(panel, "本だな作成", (s, e) => { app.showNewBookshelfView(); changed(); });
			ViewParts.button(panel, "本だな設定", (s, e) => {
				// Tab 1 is the real bookshelf (index 0); the student bookshelves follow it.
				if (tabs.SelectedIndex > 0) {
					// Tab 1 gives index 0 with the real-shelf flag; tab 2 gives shelf 0 and tab 3
					// shelf 1. The online tab, 0, does nothing.
					app.showBookshelfSettingView(Math.Max(tabs.SelectedIndex - 2, 0), tabs.SelectedIndex == 1);
					changed();
				}
			});
			ViewParts.button(panel, "利用者変更", (s, e) => {
				// Rebuilt only when a user was actually picked.
				if (app.showChangeUserView()) {
					changed();
				}
			});
			ViewParts.button(panel, "設定", (s, e) => app.showSettingView());
			ViewParts.button(panel, "著作権", (s, e) => app.showCopyrightView());
			// Imports add book lines and so rebuild the view; exporting changes no local data.
			ViewParts.button(panel, "持ち出しデータ読込", (s, e) => { app.importPortableData(); changed(); });
			ViewParts.button(panel, "タイトル読込", (s, e) => { app.importPortableDataTitle(); changed(); });
			ViewParts.button(panel, "持ち出しデータ作成", (s, e) => app.exportPortableData());
			ViewParts.button(panel, "初期化", (s, e) => app.reset());
		}

		private FlowLayoutPanel tab(string text)
		{
			TabPage page = new TabPage(text);
			FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
			page.Controls.Add(panel);
			tabs.TabPages.Add(page);
			return panel;
		}

		// Rebuilds the view from data.dp8 once its own dialog has closed.
		private void changed()
		{
			app.updateMainViewBookshelfTabs();
		}
	}

	public unsafe class BookshelfSettingView : Form
	{
		public BookshelfSettingView(DlManApp app, int index)
		{
			FlowLayoutPanel panel = ViewParts.panel(this, "本だな設定", 420, 280);
			CheckedListBox titles = ViewParts.list<CheckedListBox>(panel, app.dataLines("book"), 400, 220);
			ViewParts.button(panel, "削除", (s, e) => {
				// The checked titles' book ids, parsed from their "id title" items and passed
				// pinned to removeTitles.
				int[] ids = titles.CheckedItems.Cast<object>().Select(ViewParts.id).ToArray();
				fixed (int* p = ids) {
					app.removeTitles(ids.Length, p);
				}
				Close();
			});
		}
	}

	public class StudentBookshelfSettingView : Form
	{
		public StudentBookshelfSettingView(DlManApp app, int index)
		{
			FlowLayoutPanel panel = ViewParts.panel(this, "本だな設定", 420, 300);
			// An index with no shelf line gives a blank shelf, and setShelf then appends a new
			// line.
			string[] shelf = app.dataLines("shelf").ElementAtOrDefault(index) ?? new[] { "shelf", "", "" };
			ViewParts.label(panel, "名前", 0);
			TextBox name = new TextBox { Text = shelf[1], Width = 300 };
			panel.Controls.Add(name);
			CheckedListBox titles = ViewParts.list<CheckedListBox>(panel, app.dataLines("book"), 400, 220);
			string[] book_ids = shelf[2].Split(',');
			// Titles whose id is in the shelf's comma list start out checked.
			for (int i = 0; i < titles.Items.Count; i++) {
				titles.SetItemChecked(i, book_ids.Contains(ViewParts.id(titles.Items[i]).ToString()));
			}
			ViewParts.button(panel, "OK", (s, e) => {
				// The checked ids are saved comma-joined in list order, e.g. "101,102".
				app.setShelf(index, name.Text, string.Join(",", titles.CheckedItems.Cast<object>().Select(ViewParts.id)));
				Close();
			});
		}
	}

	public class ChangeUserView : Form
	{
		private DlManApp app;
		private ListBox users;
		private bool user_changed_p;

		public ChangeUserView(DlManApp app)
		{
			this.app = app;
			FlowLayoutPanel panel = ViewParts.panel(this, "利用者変更", 320, 240);
			// The list stays empty until updateUserList fills it.
			users = ViewParts.list<ListBox>(panel, new string[0][], 300, 190);
			ViewParts.button(panel, "OK", (s, e) => {
				// Closing with nothing selected leaves the user and the flag unchanged.
				if (users.SelectedItem != null) {
					app.changeUser(ViewParts.id(users.SelectedItem));
					user_changed_p = true;
				}
				Close();
			});
		}

		public bool updateUserList()
		{
			try {
				users.Items.Clear();
				users.Items.AddRange(app.dataLines("user").Select(ViewParts.item).ToArray());
				// True only when the root still has a data.dp8; an IOException while reading gives
				// false.
				return File.Exists(DlManApp.dp8_path(app.rootPath()));
			} catch (IOException) {
				return false;
			}
		}

		public bool userChangedP()
		{
			return user_changed_p;
		}
	}

	public class PreferenceView : Form
	{
		private bool need_reboot_p;

		public PreferenceView(DlManApp app)
		{
			string root = app.rootPath();
			FlowLayoutPanel panel = ViewParts.panel(this, "設定", 480, 60);
			Label folder = ViewParts.label(panel, "データフォルダ: " + root, 460);
			ViewParts.button(panel, "データの保存先を変更", (s, e) => {
				using (OpenFileDialog dialog = new OpenFileDialog { Filter = "data.dp8|data.dp8" }) {
					if (dialog.ShowDialog() == DialogResult.OK) {
						app.setDbPath(dialog.FileName);
						// A reboot is needed only when the root really changed; setDbPath can
						// leave it as it was.
						need_reboot_p = app.rootPath() != root;
						folder.Text = "データフォルダ: " + app.rootPath();
					}
				}
			});
			ViewParts.button(panel, "閉じる", (s, e) => Close());
		}

		public bool needRebootP()
		{
			return need_reboot_p;
		}
	}

	public class CopyrightView : Form
	{
		public CopyrightView()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			FlowLayoutPanel panel = ViewParts.panel(this, "著作権", 320, 90);
			ViewParts.label(panel, assembly.GetCustomAttribute<AssemblyProductAttribute>().Product + " " + assembly.GetName().Version
				+ "\n" + assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright, 300).Height = 40;
			ViewParts.button(panel, "OK", (s, e) => Close());
		}
	}
}
