/*
 * Drives Form1 end to end through its real controls. Each test gets a fresh temp directory and a
 * shown form, presses the copy button, answers the prompts from a UI timer, and pumps messages
 * until the progress window is gone and the status has settled. It then checks the copied files
 * and the status text. Dispose closes the form, which cancels and waits for any copy, before it
 * deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Folder_eco;
using Xunit;

// Mono's Windows Forms wants a single UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Folder_eco.Tests
{
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own directory and form.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "folder_eco_" + Guid.NewGuid().ToString("N"));
        private readonly Form1 _form = new Form1();

        public Form1Tests()
        {
            Directory.CreateDirectory(_dir);
            _form.Show();
        }

        public void Dispose()
        {
            // Closing first makes Form1 cancel and wait for a running copy, so no file is still
            // open when the directory is deleted.
            _form.Close();
            Directory.Delete(_dir, true);
        }

        private string Status => _form.Controls.Find("lblStatus", true)[0].Text;

        private static void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // DoEvents lets the worker's BeginInvoke callbacks run. After 20 s it stops without
            // failing and leaves the asserts to report the state.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20)) { Application.DoEvents(); Thread.Sleep(5); }
            Application.DoEvents();
        }

        /// <summary>Presses the main window's button; each prompt gets the next answer, null as Esc.</summary>
        private void CopyWithAnswers(params string[] answers)
        {
            var left = new Queue<string>(answers);
            var answered = new HashSet<InputDialog>();
            // A Windows Forms timer ticks on the UI thread, and those messages are pumped inside
            // the prompt's modal loop, so the tick can answer an open dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                // The answered set stops one dialog from getting a second answer while it is
                // closing but still visible.
                var dlg = Application.OpenForms.OfType<InputDialog>().FirstOrDefault(d => d.Visible && !answered.Contains(d));
                if (dlg == null || left.Count == 0) return;
                answered.Add(dlg);
                string answer = left.Dequeue();
                // A null answer clicks the dialog's CancelButton, so Ask returns null.
                if (answer == null) { ((Button)dlg.CancelButton).PerformClick(); return; }
                dlg.Controls.Find("txtInput", true)[0].Text = answer;
                ((Button)dlg.AcceptButton).PerformClick();
            };
            timer.Start();
            ((Button)_form.Controls.Find("btnCopy", true)[0]).PerformClick();
            // PerformClick returns only after StartCopy returns, so every prompt has been closed
            // and any copy task has started. Leftover answers mean a prompt never appeared.
            timer.Dispose();
            Assert.Empty(left);
        }

        /// <summary>
        /// Form1 closes the progress window in its completion callback, so an open one means a copy
        /// is still running.
        /// </summary>
        private static bool Transferring => Application.OpenForms.OfType<TransferForm>().Any();

        [Fact]
        public void CopiesEveryFileIntoANewDestination()
        {
            // The destination sits under a folder that does not exist yet, which checks that
            // parents are created.
            string source = Path.Combine(_dir, "src"), destination = Path.Combine(_dir, "new", "dst");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "first");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second file");
            // 3 << 20 = 3,145,728 bytes takes three 1 MiB buffers.
            File.WriteAllBytes(Path.Combine(source, "big.bin"), Enumerable.Range(0, 3 << 20).Select(i => (byte)i).ToArray());

            CopyWithAnswers(source, destination);
            PumpUntil(() => !Transferring && Status.StartsWith("Готово"));

            Assert.False(Transferring);
            Assert.Equal("first", File.ReadAllText(Path.Combine(destination, "a.txt")));
            Assert.Equal("second file", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "big.bin")), File.ReadAllBytes(Path.Combine(destination, "big.bin")));
            // 5 bytes for "first" plus 11 for "second file" gives 16, so the expected total is
            // 3,145,744 bytes.
            Assert.Contains("файлов 3, байт " + (16 + (3 << 20)), Status);
        }

        [Fact]
        public void CancelStopsTheCopy()
        {
            string source = Path.Combine(_dir, "src"), destination = Path.Combine(_dir, "dst");
            Directory.CreateDirectory(source);
            // Sparse: takes no disk space, but copying it all would take far longer than the cancel.
            using (var big = File.Create(Path.Combine(source, "big.bin"))) big.SetLength(256L << 20);

            // The copy task is already running here, with 256 MiB to go, so the cancel lands
            // mid-copy.
            CopyWithAnswers(source, destination);
            var transfer = Application.OpenForms.OfType<TransferForm>().Single();
            transfer.Controls.OfType<Button>().Single(b => b.Text == "Отмена").PerformClick();
            // StartCopy set "Копирование…", so any other text means the completion callback has
            // run.
            PumpUntil(() => !Transferring && Status != "Копирование…");

            Assert.False(Transferring);
            Assert.Equal("Копирование отменено", Status);
            Assert.True(new FileInfo(Path.Combine(destination, "big.bin")).Length < 256L << 20);
        }

        [Fact]
        public void CancelledPromptsRefusalsAndErrorsCopyNothing()
        {
            string source = Path.Combine(_dir, "src"), destination = Path.Combine(_dir, "dst");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");

            // Cancelling the first prompt, and then the second, leaves the status untouched.
            CopyWithAnswers((string)null);
            CopyWithAnswers(source, null);
            Assert.Equal("", Status);

            // Only one answer is given because a rejected source means the second prompt is never
            // shown.
            CopyWithAnswers("");
            Assert.StartsWith("Папка-источник не найдена", Status);
            CopyWithAnswers(source, " ");
            Assert.Equal("Папка назначения не указана", Status);
            Assert.False(Transferring);
            // A rejected answer never reaches CreateDirectory.
            Assert.False(Directory.Exists(destination));

            // A destination that is a file fails with an I/O error and the window stays usable.
            File.WriteAllText(destination, "");
            CopyWithAnswers(source, destination);
            PumpUntil(() => !Transferring && Status != "Копирование…");
            Assert.False(Transferring);
            Assert.StartsWith("Ошибка: ", Status);
            Assert.True(_form.Controls.Find("btnCopy", true)[0].Enabled);
        }
    }
}
