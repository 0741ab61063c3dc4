/*
 * Starts the admin tool on an STA thread and disposes the app once runAdmin returns.
 */
using System;

static class Program
{
	[STAThread]
	static void Main()
	{
		using (DlManApp app = new DlManApp()) {
			app.runAdmin();
		}
	}
}
