/*
 * Runs the admin tool's long tasks (sign-in, fetching the online list, downloading titles, copying
 * titles into and out of portable data) and gives the views read access to the data folder. A
 * starter puts its inputs in a worker record on its own stack, points progress_data at it, and
 * waits in a modal ProgressView while a worker thread fills in result. progress_data is cleared as
 * soon as the view closes, because the record dies with the starter's frame. Worker methods read
 * progress_data or portable_path and always end by closing the view through progressFinished.
 * Portable imports and exports go through copy_title, which copies a title's folder and merges its
 * book line into the target's data.dp8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// DlManApp's tasks for the main view: their starters, the worker threads, and what the views read.
public partial class DlManApp
{
	private string portable_path;

	private unsafe bool startAdminSetting()
	{
		if (!runCheckDataFolder()) {
			return false;
		}
		dlman_create_folder_structure(app_model);
		// The flag is cleared before each view is built, so a view that closes without setting it
		// again ends the loop; one that sets it is replaced by a fresh MainView that reads
		// data.dp8 again.
		do {
			recreate_main_view_p = false;
			main_view = new dlman.MainView(this);
			Application.Run(main_view);
		} while (recreate_main_view_p);
		return true;
	}

	public unsafe string rootPath()
	{
		// Reads the fixed buffer of the unmanaged model up to its first NUL, so the path is always
		// the one last written by set_root_path.
		return cw_cstr(&app_model->root_path);
	}

	public unsafe string currentLoginId()
	{
		return current_login_id(&app_model->model);
	}

	// The data.dp8 lines of one kind: user, online, book or shelf.
	public List<string[]> dataLines(string kind)
	{
		// data.dp8 is read again on every call, so callers see the current file; with no file the
		// list is empty. l[0] always exists because Split returns at least one field.
		return dp8_read(rootPath()).Where(l => l[0] == kind).ToList();
	}

	public unsafe void setShelf(int index, string name, string book_ids)
	{
		dlman_set_shelf(app_model, index, name, book_ids);
	}

	// Shows a progress view of max steps while the thread of bridge runs, as networkLogin does.
	private void runProgress(ParameterizedThreadStart bridge, int max, bool marquee)
	{
		// The thread is only created here; the view's Shown handler calls startProgressThread, so
		// work begins once the dialog is on screen.
		progress_thread = new Thread(bridge);
		progress_view = new dlman.ProgressView(this, max);
		if (marquee) {
			progress_view.setMarquee();
		}
		// ShowDialog blocks until the worker calls progressFinished; a worker that never calls it
		// would leave this call waiting.
		progress_view.ShowDialog();
		progress_view = null;
	}

	public unsafe bool login(string login_id, string password)
	{
		NetworkLoginWorkerData worker_data = new NetworkLoginWorkerData();
		// The handles keep both strings reachable while the worker holds them as IntPtrs, and
		// gcrootTarget turns an IntPtr back into its string.
		GCHandle id = GCHandle.Alloc(login_id);
		GCHandle pw = GCHandle.Alloc(password);
		worker_data.login_id = GCHandle.ToIntPtr(id);
		worker_data.password = GCHandle.ToIntPtr(pw);
		// The login record is reached through a ProgressWorkerData pointer; only status and
		// result, which both structs start with in the same order, line up between the two
		// layouts.
		progress_data = (ProgressWorkerData*)&worker_data;
		networkLogin();
		progress_data = null;
		// The handles are freed only after networkLogin returns, so the worker can still read the
		// strings while it runs.
		id.Free();
		pw.Free();
		return worker_data.result != 0;
	}

	public unsafe bool getOnlineBookList()
	{
		ProgressWorkerData worker_data = new ProgressWorkerData();
		progress_data = &worker_data;
		runProgress(getOnlineBookListThreadBridge, 1, true);
		progress_data = null;
		return worker_data.result != 0;
	}

	// Downloads the online list's lines of the num indexes, a progress step each.
	public unsafe bool downloadTitles(int num, int* index)
	{
		// index must point at num ints that stay valid until this call returns; MainView keeps its
		// array fixed for that time. num is also the bar's maximum, so two titles give a bar of 0
		// to 2.
		ProgressWorkerData worker_data = new ProgressWorkerData();
		worker_data.num = num;
		worker_data.index = index;
		progress_data = &worker_data;
		runProgress(downloadZipAndUnzipThreadBridge, num, false);
		progress_data = null;
		return worker_data.result != 0;
	}

	unsafe void downloadZipAndUnzipThread()
	{
		// result starts as success; the first failed title sets it to 0 and stops the loop, so
		// titles already downloaded stay on disk.
		progress_data->result = 1;
		for (int i = 0; i < progress_data->num; i++) {
			if (!downloadZipAndUnzip(progress_data->index[i], &progress_data->status)) {
				progress_data->result = 0;
				break;
			}
			// The step counts finished titles: after the second of two titles the bar stands at 2
			// of 2.
			progress_view.setProgressStep(i + 1);
		}
		// Called on failure too, since closing the view is what lets the starter's ShowDialog
		// return.
		progress_view.progressFinished();
	}

	private static string selectFolder(string folder)
	{
		// A given folder is used as is with no dialog, which is how tests pass a path; with null,
		// the folder dialog decides, and Cancel gives null.
		if (folder != null) {
			return folder;
		}
		using (FolderBrowserDialog folder_selection_view = new FolderBrowserDialog()) {
			return folder_selection_view.ShowDialog() == DialogResult.OK ? folder_selection_view.SelectedPath : null;
		}
	}

	// Portable data is laid out like a data folder: data.dp8 with book lines, and books/<book_id>/.
	public void importPortableData(string folder = null)
	{
		portable_path = selectFolder(folder);
		// Cancelling the dialog leaves portable_path null and nothing runs.
		if (portable_path != null) {
			importSbdd();
		}
	}

	// folder is one title folder, books/<book_id>, inside portable data.
	public void importPortableDataTitle(string folder = null)
	{
		portable_path = selectFolder(folder);
		if (portable_path != null) {
			runProgress(importPortableDataTitleThreadBridge, 1, true);
		}
	}

	public void exportPortableData(string folder = null)
	{
		portable_path = selectFolder(folder);
		if (portable_path != null) {
			runProgress(exportPortableDataThreadBridge, 1, true);
		}
	}

	void importSbddThread()
	{
		foreach (string[] book in dp8_read(portable_path).Where(l => l[0] == "book")) {
			copy_title(portable_path, rootPath(), book);
		}
		progress_view.progressFinished();
	}

	void importPortableDataTitleThread()
	{
		// portable_path is <portable>/books/<book_id>, so two parent steps reach the portable
		// root: P/books/102 gives from P and book_id 102.
		string from = Path.GetDirectoryName(Path.GetDirectoryName(portable_path));
		string book_id = Path.GetFileName(portable_path);
		// With no book line for the id in the portable data.dp8, the title is imported with its id
		// as its title.
		copy_title(from, rootPath(), dp8_read(from).FirstOrDefault(l => l[0] == "book" && l[1] == book_id)
			?? new[] { "book", book_id, book_id });
		progress_view.progressFinished();
	}

	void exportPortableDataThread()
	{
		// Every book line of the local data.dp8 is copied out, folder and line alike.
		foreach (string[] book in dataLines("book")) {
			copy_title(rootPath(), portable_path, book);
		}
		progress_view.progressFinished();
	}

	// Copies a title's folder books/<book_id> from one data folder to another and adds its book line.
	static void copy_title(string from, string to, string[] book)
	{
		// Missing source folders make Directory.GetFiles throw DirectoryNotFoundException, which
		// ends the worker before progressFinished.
		string source = Path.Combine(from, "books", book[1]);
		string target = Path.Combine(to, "books", book[1]);
		Directory.CreateDirectory(target);
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
			string copy = target + file.Substring(source.Length);
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			// Existing files are overwritten; files already in the target that the source lacks
			// are left in place.
			File.Copy(file, copy, true);
		}
		// add_book_line drops any earlier line with this id, so a title copied twice keeps one
		// book line.
		add_book_line(to, book);
	}

	void removeUnreferencedDownloadedBookInstances()
	{
		// Folders under books whose name is not the id of a book line are deleted with all their
		// files, such as a stray books/555 with no line.
		List<string> book_ids = dataLines("book").Select(l => l[1]).ToList();
		foreach (string folder in Directory.GetDirectories(Path.Combine(rootPath(), "books"))) {
			if (!book_ids.Contains(Path.GetFileName(folder))) {
				Directory.Delete(folder, true);
			}
		}
	}
}
