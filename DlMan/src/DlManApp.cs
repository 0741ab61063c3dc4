/*
 * Runs an administrator tool around a native model reached through a pointer: the constructor
 * creates that model, and most methods pass it straight to dlman_* functions. Background work
 * follows one pattern. A method stores a new Thread whose static bridge casts its argument back to
 * this instance, creates a ProgressView, and shows it modally. startProgressThread then starts the
 * stored thread, and each worker loop reports through progress_view and ends with
 * progressFinished. progress_view is cleared only after the dialog returns, so workers may use it
 * only while that dialog is open.
 */
using System;
using System.Windows.Forms;
using System.Threading;

public partial class DlManApp : IDisposable
{
	/// <summary>
	/// Native model created in the constructor and passed to every dlman_* call; its root_path and
	/// model fields are also addressed directly.
	/// </summary>
	private unsafe DlManAppModel* app_model;
	/// <summary>
	/// Set just before Application.Exit when the preferences require a restart, so callers can tell
	/// a forced close from a normal one.
	/// </summary>
	private bool force_app_close_p;
	/// <summary>
	/// Set by updateMainViewBookshelfTabs or setRecreateMainViewP; nothing in this class clears it.
	/// </summary>
	private bool recreate_main_view_p;
	/// <summary>
	/// Stored by the methods that open a progress view and started only by startProgressThread.
	/// </summary>
	private Thread progress_thread;
	private dlman.ProgressView progress_view;
	/// <summary>
	/// The network login worker reads this block as a NetworkLoginWorkerData, so it must point to
	/// that layout when that worker runs.
	/// </summary>
	private unsafe ProgressWorkerData* progress_data;
	private dlman.MainView main_view;

	public unsafe DlManApp()
	{
		app_model = app_model_new();
		force_app_close_p = false;
		recreate_main_view_p = false;
		progress_thread = null;
		progress_data = null;
		main_view = null;
	}

	private void deleteAppModel()
	{
		app_model_delete();
	}

	public unsafe DlManAppModel* getAppModel()
	{
		return app_model;
	}

	public bool forceAppClose()
	{
		return force_app_close_p;
	}

	public bool recreateMainViewP()
	{
		return recreate_main_view_p;
	}

	public void setRecreateMainViewP()
	{
		recreate_main_view_p = true;
	}

	/// <summary>
	/// Only OK runs the reset; the process then shows a notice and exits with code 0. Cancel
	/// changes nothing.
	/// </summary>
	public void reset()
	{
		if (MessageBox.Show("初期化を行うと全ての利用者情報とダウンロード済みの\nデイジー教科書のデータが削除されます。\n初期化を行ってもよろしいですか？"
				+ "\n\nなお、再生プレイヤーを起動している場合には、[OK]\nボタンを押す前に全ての再生プレイヤーソフトウェア"
				+ "\nを終了してください。", "警告", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK) {
			resetWithoutGui();
			MessageBox.Show("初期化が完了しました。\nOKボタンを押すとデイジーポッド８管理者用設定が終了しますので、"
					+ "\nデイジーポッド８管理者用設定を再度起動してください。",
				"初期化完了", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			exit(0);
		}
	}
	/// <summary>
	/// root_path is read after the native reset, and Everyone is then given full control over that
	/// folder tree.
	/// </summary>
	public unsafe void resetWithoutGui()
	{
		dlman_reset(app_model);
		string root_path = cw_cstr(&app_model->root_path);
		FileACL.FileACL acl_obj = new FileACL.FileACL();
		acl_obj.SetPermissionEveryoneFullControlRecursive(root_path, false);
	}

	/// <summary>
	/// Only an existing file named exactly "data.dp8" (case-sensitive) is accepted. Its folder
	/// becomes the root, for example D:\x\data.dp8 gives D:\x. Any other path is ignored without a
	/// message.
	/// </summary>
	public unsafe void setDbPath(string path)
	{
		string filename = System.IO.Path.GetFileName(path);
		if (System.IO.File.Exists(path) && string.Equals(filename, "data.dp8")) {
			string folder = System.IO.Path.GetDirectoryName(path);
			dlman_set_root(app_model, folder);
		}
	}

	public unsafe bool downloadZipAndUnzip(int index, DlManStatus* status)
	{
		return dlman_server_download_zip_unzip(app_model, index, status);
	}

	/// <summary>
	/// Removes index[0] through index[num-1] in order and stops at the first failure; earlier
	/// removals stay. If num is 3 and the second fails, the first is removed and the third is never
	/// tried. num 0 returns true.
	/// </summary>
	public unsafe bool removeTitles(int num, int* index)
	{
		int j = 0;
		while (j < num) {
			if (!dlman_rm_book_id(app_model, index[j])) {
				return false;
			}
			j++;
		}
		return true;
	}

	public void showSettingView()
	{
		dlman.PreferenceView preference_view = new dlman.PreferenceView(this);
		preference_view.ShowDialog();
		if (preference_view.needRebootP()) {
			MessageBox.Show("データの保存先を変更しました。\nOKボタンを押すとデイジーポッド８管理者用設定が"
					+ "\n終了しますので、デイジーポッド８管理者用設定を\n再度起動してください。\n終了します。",
				"デイジーポッド８管理者用設定", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			force_app_close_p = true;
			Application.Exit();
		}
	}

	public void showCopyrightView()
	{
		dlman.CopyrightView copyright_view = new dlman.CopyrightView();
		copyright_view.ShowDialog();
	}

	/// <summary>
	/// Returns true only when the user list loads and the dialog reports a change. A load failure
	/// shows an error and returns false.
	/// </summary>
	public bool showChangeUserView()
	{
		dlman.ChangeUserView change_user_view = new dlman.ChangeUserView(this);
		if (change_user_view.updateUserList()) {
			change_user_view.ShowDialog();
			return change_user_view.userChangedP();
		} else {
			MessageBox.Show("ユーザ一覧の取得に失敗しました。\nデータベースのエラーです。",
				"デイジーポッド８管理者用設定", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
		return false;
	}

	public unsafe void changeUser(int local_user_id)
	{
		dlman_set_user(&app_model->model, local_user_id);
	}

	/// <summary>
	/// Passes this instance so the static bridge can cast back to it, and does nothing if no thread
	/// is stored. A .NET Thread can be started only once, so a fresh one must be stored before each
	/// run.
	/// </summary>
	public void startProgressThread()
	{
		if (progress_thread != null) {
			progress_thread.Start(this);
		}
	}

	public void clearProgressThread()
	{
		progress_thread = null;
	}

	public void setTestProgressThread()
	{
		progress_thread = new Thread(new ParameterizedThreadStart(testProgressThreadBridge));
	}

	/// <summary>
	/// The thread is stored and progress_view assigned before ShowDialog, so the worker finds the
	/// view while the dialog is open.
	/// </summary>
	public void testProgress()
	{
		progress_thread = new Thread(new ParameterizedThreadStart(testProgressThreadBridge));
		progress_view = new dlman.ProgressView(this, 100);
		progress_view.ShowDialog();
		progress_view = null;
	}

	static void testProgressThreadBridge(object obj)
	{
		((DlManApp)obj).testProgressThreadMethod();
	}

	/// <summary>
	/// Reports steps 0 to 99 at 100 ms apart, about ten seconds in all, then signals completion.
	/// </summary>
	void testProgressThreadMethod()
	{
		int i = 0;
		while (i < 100) {
			progress_view.setProgressStep(i);
			Thread.Sleep(100);
			i++;
		}
		progress_view.progressFinished();
	}

	public void showNewBookshelfView()
	{
		// An index of -1 opens the view for a new bookshelf.
		dlman.StudentBookshelfSettingView bookshelf_setting_view = new dlman.StudentBookshelfSettingView(this, -1);
		bookshelf_setting_view.Text = "本だな作成";
		bookshelf_setting_view.ShowDialog();
	}

	public void showBookshelfSettingView(int bookshelf_index, bool real_p)
	{
		Form bookshelf_setting_view ;
		// real_p picks BookshelfSettingView, otherwise StudentBookshelfSettingView.
		if (!real_p) {
			bookshelf_setting_view = new dlman.StudentBookshelfSettingView(this, bookshelf_index);
		} else {
			bookshelf_setting_view = new dlman.BookshelfSettingView(this, bookshelf_index);
		}
		bookshelf_setting_view.ShowDialog();
	}

	public void updateMainViewBookshelfTabs()
	{
		// The flag is set before Close, so recreateMainViewP already reports true once the view
		// has closed.
		recreate_main_view_p = true;
		main_view.Close();
	}

	static void importSbddThreadBridge(object obj)
	{
		((DlManApp)obj).importSbddThread();
	}

	private void importSbdd()
	{
		progress_thread = new Thread(new ParameterizedThreadStart(importSbddThreadBridge));
		progress_view = new dlman.ProgressView(this, 1);
		progress_view.setupForPortableDataImport();
		progress_view.ShowDialog();
		progress_view = null;
	}

	private static void importPortableDataTitleThreadBridge(object obj)
	{
		((DlManApp)obj).importPortableDataTitleThread();
	}

	private static void exportPortableDataThreadBridge(object obj)
	{
		((DlManApp)obj).exportPortableDataThread();
	}

	static void downloadZipAndUnzipThreadBridge(object obj)
	{
		((DlManApp)obj).downloadZipAndUnzipThread();
	}

	static void networkLoginThreadBridge(object obj)
	{
		((DlManApp)obj).networkLoginThread();
	}

	private void networkLogin()
	{
		progress_thread = new Thread(new ParameterizedThreadStart(networkLoginThreadBridge));
		progress_view = new dlman.ProgressView(this, 1);
		progress_view.setMarquee();
		progress_view.ShowDialog();
		progress_view = null;
	}

	unsafe void networkLoginThread()
	{
		NetworkLoginWorkerData* worker_data = (NetworkLoginWorkerData*)progress_data;
		int i = 0;
		// Makes at most three attempts, sleeping 100 ms after each failure. result and status hold
		// the last attempt; for example, two failures then a success leaves result 1.
		while (i < 3) {
			bool r = dlman_login(&app_model->model,
					gcrootTarget(worker_data->login_id), gcrootTarget(worker_data->password), &worker_data->status);
			worker_data->result = (byte)(r ? 1 : 0);
			if (r) {
				break;
			}
			Thread.Sleep(100);
			i++;
		}
		// Runs whatever the outcome, so the dialog is always released.
		progress_view.progressFinished();
	}

	static void getOnlineBookListThreadBridge(object obj)
	{
		((DlManApp)obj).getOnlineBookListThread();
	}

	unsafe void getOnlineBookListThread()
	{
		int i = 0;
		while (i < 3) {
			byte r = (byte)(dlman_get_online_book_list(&app_model->model, &progress_data->status) ? 1 : 0);
			progress_data->result = r;
			if (r != 0) {
				break;
			}
			Thread.Sleep(100);
			i++;
		}
		// Runs whether or not fetching the list succeeded.
		removeUnreferencedDownloadedBookInstances();
		progress_view.progressFinished();
	}

	/// <summary>
	/// Returns true at once if a root is set. Otherwise it loops until the user cancels (false),
	/// picks the new-folder option (true, with no root set here), or browses to a folder the model
	/// accepts. An accepted folder gets its folder structure created; a rejected folder shows an
	/// error and the choice is offered again.
	/// </summary>
	private unsafe bool runCheckDataFolder()
	{
		bool result = true;
		if (!dlman_is_root_set(app_model)) {
			dlman.SelectInitializationView select_init_view = new dlman.SelectInitializationView();
			bool cancelled_p = select_init_view.ShowDialog() == DialogResult.Cancel;
			while (!cancelled_p) {
				if (select_init_view.newFolderSelectedP()) {
					break;
				}
				using (FolderBrowserDialog folder_selection_view = new FolderBrowserDialog()) {
					folder_selection_view.ShowNewFolderButton = false;
					if (folder_selection_view.ShowDialog() == DialogResult.OK) {
						string folder = folder_selection_view.SelectedPath;
						dlman_set_root(app_model, folder);
						if (dlman_is_root_set(app_model)) {
							dlman_create_folder_structure(app_model);
							break;
						}
						MessageBox.Show(string.Format("ERROR 010\nデータフォルダ{0}は"
								+ "\n既存のデータフォルダではありません。\n", folder),
							"デイジーポッド８管理者用設定", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
				}
				// Each SelectInitializationView is disposed before the next one replaces it.
				select_init_view.Dispose();
				select_init_view = new dlman.SelectInitializationView();
				cancelled_p = select_init_view.ShowDialog() == DialogResult.Cancel;
			}
			select_init_view.Dispose();
			if (cancelled_p) {
				result = false;
			}
		}
		return result;
	}

	public unsafe void runAdmin()
	{
		// Without a finished install it only shows an error and returns.
		if (!dlman_is_finished_line_installp(app_model)) {
			MessageBox.Show("ERROR 001\nインストールが不完全なため起動できません。"
				, "デイジーポッド８管理者用設定", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		} else {
			bool retry_p = false;
			do {
				// A new form is built on every pass, because the form from the previous pass has
				// already closed.
				dlman.AdminSetupView view = new dlman.AdminSetupView();
				Application.Run(view);
				// Button 1 repeats when startAdminSetting returns false. Any other value leaves
				// retry_p as it was, so it ends the loop on the first pass but repeats after a
				// retry.
				switch (view.getPushedButton()) {
					case 0:
						dlman_quit_startup_setup_line(app_model);
						retry_p = false;
						break;
					case 1:
						retry_p = !startAdminSetting();
						break;
					case 2:
						bool r = dlman_remove_admin_setting(app_model);
						// Shows the screen again if removal failed, after saying so.
						retry_p = !r;
						MessageBox.Show(r ? "共有の設定を解除しました。" : "共有の設定を解除できませんでした。",
								"デイジーポッド８管理者用設定", MessageBoxButtons.OK,
								r ? MessageBoxIcon.Asterisk : MessageBoxIcon.Hand);
						break;
				}
			} while (retry_p);
		}
	}

	private unsafe bool removeAdminSetting()
	{
		return dlman_remove_admin_setting(app_model);
	}

	/// <summary>
	/// Only the disposing path frees the native model, and this class declares no finalizer.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing) {
			app_model_delete();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
