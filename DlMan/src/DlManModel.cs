/*
 * Keeps the model in unmanaged structs: a 260-char path buffer, a data model with the signed-in
 * local user id, and an app model holding the root path. Settings live in dlman.ini beside the
 * executable as key=value lines, rewritten whole on every change. Data lives in data.dp8 as
 * tab-separated lines whose first field is the kind: user, online, book or shelf. Each dlman_
 * operation reads data.dp8, changes the line list and writes it back, so nothing is cached between
 * calls. Network calls go to the URL in the ini's server key and report HTTP status into a
 * DlManStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

public unsafe struct CwString
{
	/// <summary>
	/// cw_set writes at most 259 chars and a NUL, so the last slot is kept for the terminator.
	/// </summary>
	public fixed char buffer[260];
}

public struct DlManStatus
{
	public int code;
}

public struct DlManModel
{
	public CwString data_path;
	public int local_user_id;
}

public struct DlManAppModel
{
	public CwString root_path;
	public DlManModel model;
}

/// <summary>
/// result is 1 for success and 0 for failure; index points at num ints owned by the starter.
/// </summary>
public unsafe struct ProgressWorkerData
{
	public DlManStatus status;
	public byte result;
	public int num;
	public int* index;
}

public struct NetworkLoginWorkerData
{
	public DlManStatus status;
	public byte result;
	public IntPtr login_id;
	public IntPtr password;
}

// The model: dlman.ini beside the exe, and the data folder (data.dp8 and books/<book_id>/).
public partial class DlManApp
{
	static readonly string ini_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dlman.ini");

	static unsafe DlManAppModel* app_model_new()
	{
		// AllocHGlobal returns uninitialised memory, so the next line zeroes the struct before any
		// field is read.
		DlManAppModel* m = (DlManAppModel*)Marshal.AllocHGlobal(sizeof(DlManAppModel));
		*m = new DlManAppModel();
		// An ini root wins; otherwise a data folder beside the executable. data_path always takes
		// the same folder.
		set_root_path(m, ini_value("root") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
		return m;
	}

	unsafe void app_model_delete()
	{
		// The null check and the reset to null make a second call harmless.
		if (app_model != null) {
			Marshal.FreeHGlobal((IntPtr)app_model);
			app_model = null;
		}
	}

	static void exit(int code)
	{
		Environment.Exit(code);
	}

	static unsafe string cw_cstr(CwString* s)
	{
		return new string(s->buffer);
	}

	static unsafe void cw_set(CwString* s, string value)
	{
		// Longer values are cut: a 300-char path keeps its first 259 chars, with the NUL at slot
		// 259.
		int n = Math.Min(value.Length, 259);
		for (int i = 0; i < n; i++) {
			s->buffer[i] = value[i];
		}
		s->buffer[n] = '\0';
	}

	static string gcrootTarget(IntPtr handle)
	{
		return (string)GCHandle.FromIntPtr(handle).Target;
	}

	static unsafe void set_root_path(DlManAppModel* m, string folder)
	{
		cw_set(&m->root_path, folder);
		cw_set(&m->model.data_path, folder);
	}

	static List<string> ini_lines()
	{
		return File.Exists(ini_path) ? File.ReadAllLines(ini_path).ToList() : new List<string>();
	}

	static string ini_value(string key)
	{
		// The prefix includes "=", so key root does not match a line such as rootx=…; the first
		// matching line wins.
		string line = ini_lines().FirstOrDefault(l => l.StartsWith(key + "="));
		return line == null ? null : line.Substring(key.Length + 1);
	}

	// Replaces the key's line, or removes it when value is null; true when written.
	static bool ini_set(string key, string value)
	{
		List<string> lines = ini_lines();
		// Every line of the key goes, including duplicates; a new value is appended at the end, so
		// the key's line can move.
		lines.RemoveAll(l => l.StartsWith(key + "="));
		if (value != null) {
			lines.Add(key + "=" + value);
		}
		try {
			File.WriteAllLines(ini_path, lines);
			return true;
		} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
			return false;
		}
	}

	internal static unsafe bool dlman_is_finished_line_installp(DlManAppModel* m)
	{
		return ini_value("install") == "finished";
	}

	internal static unsafe void dlman_quit_startup_setup_line(DlManAppModel* m)
	{
		ini_set("startup", null);
	}

	internal static unsafe bool dlman_remove_admin_setting(DlManAppModel* m)
	{
		return ini_set("root", null);
	}

	internal static unsafe bool dlman_is_root_set(DlManAppModel* m)
	{
		// Both the ini entry and a data.dp8 in the current root are needed; deleting the folder
		// makes this false again.
		return ini_value("root") != null && File.Exists(dp8_path(cw_cstr(&m->root_path)));
	}

	static unsafe void dlman_set_root(DlManAppModel* m, string folder)
	{
		// Only a folder that already holds data.dp8 is taken; otherwise neither the model nor the
		// ini changes.
		if (File.Exists(dp8_path(folder))) {
			set_root_path(m, folder);
			ini_set("root", folder);
		}
	}

	internal static unsafe void dlman_create_folder_structure(DlManAppModel* m)
	{
		string root = cw_cstr(&m->root_path);
		Directory.CreateDirectory(Path.Combine(root, "books"));
		// An existing data.dp8 is kept as it is; the root is written to the ini either way.
		if (!File.Exists(dp8_path(root))) {
			File.WriteAllText(dp8_path(root), "");
		}
		ini_set("root", root);
	}

	internal static string dp8_path(string folder)
	{
		return Path.Combine(folder, "data.dp8");
	}

	// The lines of a data folder's data.dp8 split at tabs, kind first; none when it has no file.
	static List<string[]> dp8_read(string folder)
	{
		string path = dp8_path(folder);
		// Blank lines are skipped, and every other line is split at tabs with the kind in field 0.
		return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList()
			: new List<string[]>();
	}

	static void dp8_write(string folder, IEnumerable<string[]> lines)
	{
		// The whole file is rewritten from the list, so blank lines skipped by dp8_read are not
		// written back.
		File.WriteAllLines(dp8_path(folder), lines.Select(l => string.Join("\t", l)));
	}

	static void remove_folder(string folder)
	{
		if (Directory.Exists(folder)) {
			Directory.Delete(folder, true);
		}
	}

	static unsafe void dlman_reset(DlManAppModel* m)
	{
		string root = cw_cstr(&m->root_path);
		string books = Path.Combine(root, "books");
		// The books folder is removed with all titles and created again empty, data.dp8 is
		// emptied, and the user id goes back to 0.
		remove_folder(books);
		Directory.CreateDirectory(books);
		File.WriteAllText(dp8_path(root), "");
		m->model.local_user_id = 0;
	}

	static unsafe void dlman_set_user(DlManModel* model, int local_user_id)
	{
		model->local_user_id = local_user_id;
	}

	static unsafe string current_login_id(DlManModel* model)
	{
		// The user line whose id field equals local_user_id; with none, as after a reset, the
		// result is null.
		string[] user = dp8_read(cw_cstr(&model->data_path))
			.FirstOrDefault(l => l[0] == "user" && l[1] == model->local_user_id.ToString());
		return user == null ? null : user[2];
	}

	// GETs a path of the book server; status gets its HTTP status, or -1 when it can't be reached.
	static unsafe byte[] server_get(string path, DlManStatus* status)
	{
		try {
			// HttpWebRequest raises WebException for non-success statuses, so only a success
			// reaches the body copy.
			using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create(ini_value("server") + path).GetResponse())
			using (MemoryStream body = new MemoryStream()) {
				response.GetResponseStream().CopyTo(body);
				status->code = (int)response.StatusCode;
				return body.ToArray();
			}
		} catch (WebException e) {
			HttpWebResponse response = e.Response as HttpWebResponse;
			// A failure with a response keeps its HTTP status; one with no response, such as a
			// refused connection, gives -1. Either way null is returned.
			status->code = response == null ? -1 : (int)response.StatusCode;
			return null;
		}
	}

	static unsafe bool dlman_login(DlManModel* model, string login_id, string password, DlManStatus* status)
	{
		// Any successful response counts as a good sign-in; its body is not read.
		if (server_get("/login?id=" + Uri.EscapeDataString(login_id) + "&pw=" + Uri.EscapeDataString(password), status) == null) {
			return false;
		}
		string folder = cw_cstr(&model->data_path);
		List<string[]> lines = dp8_read(folder);
		string[] user = lines.FirstOrDefault(l => l[0] == "user" && l[2] == login_id);
		if (user == null) {
			// A new user gets one more than the highest id: with users 1 and 2 the next is 3, and
			// with none it is 1.
			int id = lines.Where(l => l[0] == "user").Select(l => int.Parse(l[1])).DefaultIfEmpty(0).Max() + 1;
			user = new[] { "user", id.ToString(), login_id };
			lines.Add(user);
			dp8_write(folder, lines);
		}
		// A known login keeps its id, so signing in again changes only the current user.
		model->local_user_id = int.Parse(user[1]);
		return true;
	}

	static unsafe bool dlman_get_online_book_list(DlManModel* model, DlManStatus* status)
	{
		string login_id = current_login_id(model);
		// Without a signed-in user no request is made, false is returned and status is left
		// unchanged.
		byte[] body = login_id == null ? null : server_get("/books?id=" + Uri.EscapeDataString(login_id), status);
		if (body == null) {
			return false;
		}
		string folder = cw_cstr(&model->data_path);
		List<string[]> lines = dp8_read(folder);
		// All earlier online lines are replaced by the response: a body line "101\tT" becomes the
		// fields online, 101, T, with any trailing CR removed.
		lines.RemoveAll(l => l[0] == "online");
		lines.AddRange(Encoding.UTF8.GetString(body).Split('\n').Where(l => l.Trim().Length > 0)
			.Select(l => ("online\t" + l.TrimEnd('\r')).Split('\t')));
		dp8_write(folder, lines);
		return true;
	}

	static unsafe bool dlman_server_download_zip_unzip(DlManAppModel* m, int index, DlManStatus* status)
	{
		string root = cw_cstr(&m->root_path);
		// index counts only online lines, in file order, which is the order of MainView's online
		// list; an index past the end gives false.
		string[] online = dp8_read(root).Where(l => l[0] == "online").ElementAtOrDefault(index);
		byte[] zip = online == null ? null : server_get("/books/" + online[1] + ".zip", status);
		if (zip == null) {
			return false;
		}
		string folder = Path.Combine(root, "books", online[1]);
		// An existing title folder is removed first, so the zip's contents replace it entirely.
		remove_folder(folder);
		using (ZipArchive archive = new ZipArchive(new MemoryStream(zip))) {
			archive.ExtractToDirectory(folder);
		}
		add_book_line(root, new[] { "book", online[1], online[2] });
		return true;
	}

	static void add_book_line(string folder, string[] book)
	{
		List<string[]> lines = dp8_read(folder);
		// At most one book line per id; re-adding an id moves its line to the end.
		lines.RemoveAll(l => l[0] == "book" && l[1] == book[1]);
		lines.Add(book);
		dp8_write(folder, lines);
	}

	static unsafe bool dlman_rm_book_id(DlManAppModel* m, int book_id)
	{
		string root = cw_cstr(&m->root_path);
		List<string[]> lines = dp8_read(root);
		// With no matching line, nothing is written or deleted and false is returned; the folder
		// is removed only after its line is gone.
		if (lines.RemoveAll(l => l[0] == "book" && l[1] == book_id.ToString()) == 0) {
			return false;
		}
		dp8_write(root, lines);
		string folder = Path.Combine(root, "books", book_id.ToString());
		remove_folder(folder);
		return true;
	}

	// Saves a student bookshelf as the index-th shelf line; a new one when there is none.
	static unsafe void dlman_set_shelf(DlManAppModel* m, int index, string name, string book_ids)
	{
		string root = cw_cstr(&m->root_path);
		List<string[]> lines = dp8_read(root);
		// shelves maps a shelf number to its line position: for lines user, shelf A, book, shelf
		// B, index 1 replaces position 3.
		List<int> shelves = Enumerable.Range(0, lines.Count).Where(i => lines[i][0] == "shelf").ToList();
		string[] shelf = { "shelf", name, book_ids };
		if (index < 0 || index >= shelves.Count) {
			lines.Add(shelf);
		} else {
			lines[shelves[index]] = shelf;
		}
		dp8_write(root, lines);
	}
}
