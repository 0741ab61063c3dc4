/*
 * Runs the network check behind a progress dialog, and when it ends with OK shows the collected
 * messages, one per line.
 */
using System;
using System.Windows.Forms;

namespace NetCheckGUI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var netCheckModel = new NetCheckModel();
            var progress = new NetCheckProgress(netCheckModel);
            if (progress.ShowDialog() == DialogResult.OK)
            {
                // Each message is shown by its ToString.
                MessageBox.Show(string.Join("\n", netCheckModel.Messages), "ネットワーク検証");
            }
        }
    }
}
