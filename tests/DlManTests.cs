using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs under Xvfb with the book server stand-in (stubs/bookserver.py) on 127.0.0.1:8080.
public unsafe class DlManTests
{
	static readonly string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dlman.ini");

	static string NewDataFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), "dlman-" + Guid.NewGuid());
		Directory.CreateDirectory(Path.Combine(folder, "books"));
		File.WriteAllText(Path.Combine(folder, "data.dp8"), "");
		return folder;
	}

	static DlManApp NewApp(string folder)
	{
		// The whole ini is rewritten for each app, so no setting carries over from an earlier
		// test.
		File.WriteAllLines(ini, new[] { "install=finished", "startup=setup", "server=http://127.0.0.1:8080", "root=" + folder });
		return new DlManApp();
	}

	static string[] Lines(DlManApp app, string kind)
	{
		return app.dataLines(kind).Select(l => string.Join(" ", l)).ToArray();
	}

	static void Download(DlManApp app)
	{
		// Indexes 0 and 1 are the first two online lines, ids 101 and 102.
		int* index = stackalloc int[] { 0, 1 };
		Assert.True(app.login("student1", "pass1"));
		Assert.True(app.getOnlineBookList());
		Assert.True(app.downloadTitles(2, index));
	}

	[Fact]
	public void IniLines()
	{
		string folder = NewDataFolder();
		using (DlManApp app = NewApp(folder)) {
			DlManAppModel* m = app.getAppModel();
			Assert.True(DlManApp.dlman_is_finished_line_installp(m));
			Assert.True(DlManApp.dlman_is_root_set(m));
			DlManApp.dlman_quit_startup_setup_line(m);
			Assert.True(DlManApp.dlman_remove_admin_setting(m));
			// Removing the startup and root keys leaves the other lines in their order.
			Assert.Equal(new[] { "install=finished", "server=http://127.0.0.1:8080" }, File.ReadAllLines(ini));
			Assert.False(DlManApp.dlman_is_root_set(m));
			Directory.Delete(folder, true);
			// Recreates the deleted folder with books and an empty data.dp8, and writes root back.
			DlManApp.dlman_create_folder_structure(m);
			Assert.True(DlManApp.dlman_is_root_set(m));
			Assert.True(Directory.Exists(Path.Combine(folder, "books")));
			File.WriteAllText(ini, "");
			Assert.False(DlManApp.dlman_is_finished_line_installp(m));
		}
	}

	[Fact]
	public void SetDbPathTakesOnlyAnExistingDataDp8()
	{
		string folder = NewDataFolder(), other = NewDataFolder();
		using (DlManApp app = NewApp(folder)) {
			// A differently named file and a data.dp8 path inside books both leave the root
			// unchanged.
			File.WriteAllText(Path.Combine(other, "Data.dp8"), "");
			app.setDbPath(Path.Combine(other, "Data.dp8"));
			app.setDbPath(Path.Combine(other, "books", "data.dp8"));
			Assert.Equal(folder, app.rootPath());
			app.setDbPath(Path.Combine(other, "data.dp8"));
			Assert.Equal(other, app.rootPath());
			Assert.Contains("root=" + other, File.ReadAllLines(ini));
		}
	}

	[Fact]
	public void SignInAddsTheUserForAGoodPairOnly()
	{
		using (DlManApp app = NewApp(NewDataFolder())) {
			// A wrong password adds no user line.
			Assert.False(app.login("student1", "wrong"));
			Assert.Empty(app.dataLines("user"));
			Assert.True(app.login("student2", "pass2"));
			Assert.True(app.login("student1", "pass1"));
			Assert.True(app.login("student2", "pass2"));
			// Ids follow the order of first sign-in; signing in again as student2 reuses id 1.
			Assert.Equal(new[] { "user 1 student2", "user 2 student1" }, Lines(app, "user"));
			Assert.Equal("student2", app.currentLoginId());
		}
	}

	[Fact]
	public void ListDownloadAndRemoveTitles()
	{
		string folder = NewDataFolder();
		using (DlManApp app = NewApp(folder)) {
			// With no one signed in the list can't be fetched.
			Assert.False(app.getOnlineBookList());
			// A folder with no book line, expected to be gone after the download.
			Directory.CreateDirectory(Path.Combine(folder, "books", "555"));
			Download(app);
			Assert.False(Directory.Exists(Path.Combine(folder, "books", "555")));
			Assert.Equal(new[] { "online 101 こくご 一上", "online 102 さんすう 1" }, Lines(app, "online"));
			Assert.True(File.Exists(Path.Combine(folder, "books", "102", "audio", "p1.txt")));
			int* ids = stackalloc int[] { 101, 999, 102 };
			// 999 has no line, so the result is false, yet 101 is still removed.
			Assert.False(app.removeTitles(3, ids));
			Assert.Equal(new[] { "book 102 さんすう 1" }, Lines(app, "book"));
			Assert.False(Directory.Exists(Path.Combine(folder, "books", "101")));
		}
	}

	[Fact]
	public void PortableDataRoundTrip()
	{
		string portable = Path.Combine(Path.GetTempPath(), "portable-" + Guid.NewGuid());
		using (DlManApp app = NewApp(NewDataFolder())) {
			Download(app);
			app.exportPortableData(portable);
		}
		using (DlManApp app = NewApp(NewDataFolder())) {
			app.importPortableDataTitle(Path.Combine(portable, "books", "102"));
			Assert.Equal(new[] { "book 102 さんすう 1" }, Lines(app, "book"));
			app.importPortableData(portable);
			// The full import adds 101 after 102, then re-adds 102 at the end, which gives the
			// order 101, 102.
			Assert.Equal(new[] { "book 101 こくご 一上", "book 102 さんすう 1" }, Lines(app, "book"));
			Assert.True(File.Exists(Path.Combine(app.rootPath(), "books", "102", "audio", "p1.txt")));
		}
	}

	[Fact]
	public void ResetEmptiesTheDataFolder()
	{
		string folder = NewDataFolder();
		using (DlManApp app = NewApp(folder)) {
			Download(app);
			// The ACL step after the reset is Windows-only and throws under Mono.
			Exception e = Record.Exception(() => app.resetWithoutGui());
			Assert.True(e == null || e is PlatformNotSupportedException, e?.ToString());
			// The reset must have emptied data.dp8 and books before the ACL step runs.
			Assert.Equal("", File.ReadAllText(Path.Combine(folder, "data.dp8")));
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "books")));
		}
	}

	[Fact]
	public void TestProgressRunsItsStepsAndCloses()
	{
		using (DlManApp app = NewApp(NewDataFolder())) {
			Stopwatch watch = Stopwatch.StartNew();
			app.testProgress();
			// The run must take between 9 and 60 seconds.
			Assert.InRange(watch.ElapsedMilliseconds, 9000, 60000);
		}
	}
}
