/*
 * Asks for a source and a destination folder through two modal prompts, then copies every file
 * under the source into the destination on a thread-pool task while a TransferForm shows progress
 * beside the window. StartCopy checks the answers, opens the progress window, links its cancel
 * request to a new CancellationTokenSource and disables the button before starting the task.
 * CopyFolder turns success, cancellation or any exception into one status string and posts it back
 * with BeginInvoke, which closes the progress window and re-enables the button. _cts and _copy
 * keep the latest run so that closing the window can cancel it and wait for it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Folder_eco
{
    /// <summary>
    /// Главное окно: спрашивает две папки через InputDialog и копирует одну в другую,
    /// показывая ход копирования в TransferForm рядом с собой.
    /// </summary>
    public class Form1 : Form
    {
        private readonly Button btnCopy;
        private readonly Label lblStatus;
        /// <summary>
        /// Replaced by each StartCopy. The button stays disabled until the run ends, so there is
        /// only one run at a time.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _copy;

        public Form1()
        {
            Text = "Folder_eco";
            Size = new Size(460, 160);

            btnCopy = new Button { Name = "btnCopy", Text = "Копировать папку…", Location = new Point(12, 12), Size = new Size(200, 30) };
            lblStatus = new Label { Name = "lblStatus", AutoSize = false, Location = new Point(12, 54), Size = new Size(420, 54) };
            lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnCopy.Click += (s, e) => StartCopy();

            Controls.AddRange(new Control[] { btnCopy, lblStatus });
        }

        private string Ask(string label)
        {
            // null when the prompt is cancelled (Cancel or Esc).
            using (var dlg = new InputDialog("Копирование папки", label))
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.InputText : null;
        }

        private void StartCopy()
        {
            string source = Ask("Папка-источник:");
            if (source == null) return;
            // Empty or whitespace text is rejected before Directory.Exists is called. The typed
            // text is echoed in the status.
            if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            {
                lblStatus.Text = "Папка-источник не найдена: " + source;
                return;
            }
            string destination = Ask("Папка назначения:");
            if (destination == null) return;
            // The destination is only checked for blankness. CopyFolder creates it, and a path
            // that names a file fails there with an error status.
            if (string.IsNullOrWhiteSpace(destination))
            {
                lblStatus.Text = "Папка назначения не указана";
                return;
            }

            var transfer = new TransferForm();
            transfer.SetHost(this);
            transfer.SetCaption("Копирование " + source + " → " + destination);
            // The lambda captures the local copy, so the cancel button cancels this run's token
            // even after _cts is replaced.
            var cts = _cts = new CancellationTokenSource();
            transfer.CancelRequested += () => cts.Cancel();
            transfer.Show();

            btnCopy.Enabled = false;
            lblStatus.Text = "Копирование…";
            // The source is made absolute so that every path GetFiles returns begins with it,
            // which the Substring in CopyFolder relies on.
            _copy = Task.Run(() => CopyFolder(Path.GetFullPath(source), destination, transfer, cts.Token));
        }

        // Runs off the UI thread; TransferForm.UpdateProgress posts to the UI thread itself.
        private void CopyFolder(string source, string destination, TransferForm transfer, CancellationToken token)
        {
            string result;
            try
            {
                // Creates missing parents too. If a file sits at this path, it throws into the
                // general catch.
                Directory.CreateDirectory(destination);
                var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                // The total is taken up front. A file whose size changes during the copy makes
                // copied differ from total.
                long total = files.Sum(f => new FileInfo(f).Length);
                long copied = 0;
                var buffer = new byte[1 << 20];
                var watch = Stopwatch.StartNew();

                foreach (var file in files)
                {
                    // Example: source /tmp/src and file /tmp/src/sub/b.txt give "/sub/b.txt",
                    // trimmed to "sub/b.txt". Without the trim, Path.Combine would treat it as
                    // rooted and drop destination.
                    string target = Path.Combine(destination, file.Substring(source.Length).TrimStart('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // File.Create truncates an existing target. A cancel mid-file disposes both
                    // streams and leaves a partial file.
                    using (var input = File.OpenRead(file))
                    using (var output = File.Create(target))
                    {
                        long fileBytes = 0;
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked between read and write, so a cancel takes effect within one
                            // 1 MiB buffer. Empty files never reach this check.
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, n);
                            fileBytes += n;
                            copied += n;
                            var elapsed = watch.Elapsed;
                            // Average bytes per second since the start. Example: 2 MiB after 2 s
                            // gives 1,048,576.
                            double speed = elapsed.TotalSeconds > 0 ? copied / elapsed.TotalSeconds : 0;
                            transfer.UpdateProgress(copied, total, file, fileBytes, input.Length, speed, elapsed);
                        }
                    }
                }
                result = $"Готово: скопировано файлов {files.Length}, байт {copied} из {source} в {destination}";
            }
            catch (OperationCanceledException)
            {
                result = "Копирование отменено";
            }
            catch (Exception ex)
            {
                // Every failure ends here, so the task never faults and the Wait in OnFormClosing
                // does not rethrow copy errors.
                result = "Ошибка: " + ex.Message;
            }

            // BeginInvoke does not block the worker. Invoke would deadlock while OnFormClosing
            // holds the UI thread in _copy.Wait().
            BeginInvoke(new Action(() =>
            {
                transfer.CloseFromHost();
                lblStatus.Text = result;
                btnCopy.Enabled = true;
            }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the main window stops a running copy; the progress window closes with the host.
            _cts?.Cancel();
            // Blocks the UI thread until the worker reaches its next token check and returns.
            _copy?.Wait();
            base.OnFormClosing(e);
        }
    }
}
