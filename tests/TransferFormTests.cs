/*
 * Checks TransferForm from outside: the labels and bar it shows for one update, even before it is
 * shown, and a caption set from a worker thread. A close by the user only raises CancelRequested,
 * while CloseFromHost or closing the host disposes it. It sits 8 pixels right of its host with
 * bottom edges aligned, and it follows the host when the host moves.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Folder_eco;
using Xunit;

namespace Folder_eco.Tests
{
    public class TransferFormTests
    {
        [Fact]
        public void ShowsProgressBeforeItIsShown()
        {
            using (var form = new TransferForm())
            {
                // Example: 512 of 2048 bytes is 25 percent, 1536 B/s shows as 1.5 KB/s, and 25
                // hours stays 25:00:00 rather than rolling into days. Only the file name of the
                // path is shown.
                form.UpdateProgress(512, 2048, "/tmp/x/a.txt", 1, 2, 1536, TimeSpan.FromHours(25));
                Application.DoEvents();

                Assert.Equal(25, form.Controls.OfType<ProgressBar>().Single().Value);
                var texts = form.Controls.OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("a.txt", texts);
                Assert.Contains($"Скорость: {1.5:0.0} KB/s", texts);
                Assert.Contains("Время: 25:00:00", texts);
                Assert.Contains("512 B / 2.0 KB", texts);

                // With a handle, a caption set from a worker thread touches the form on the UI thread only.
                bool checkCrossThread = Control.CheckForIllegalCrossThreadCalls;
                Control.CheckForIllegalCrossThreadCalls = true;
                // With the cross-thread check on, direct control access from the task would throw,
                // and Wait would rethrow that as an AggregateException.
                try { Task.Run(() => form.SetCaption(new string('x', 200))).Wait(); }
                finally { Control.CheckForIllegalCrossThreadCalls = checkCrossThread; }
                // Runs the caption update that was posted to this thread.
                Application.DoEvents();
                Assert.Contains(new string('x', 200), form.Controls.OfType<Label>().Select(l => l.Text));
            }
        }

        [Fact]
        public void OnlyTheHostClosesIt()
        {
            using (var host = new Form())
            {
                host.Show();
                var user = new TransferForm();
                int cancels = 0;
                user.CancelRequested += () => cancels++;
                user.Show();
                user.Close();
                Assert.Equal(1, cancels);
                // A user close only raises the event; the window stays open.
                Assert.True(user.Visible);
                user.CloseFromHost();
                Assert.True(user.IsDisposed);

                var hosted = new TransferForm();
                hosted.SetHost(host);
                hosted.Show();
                host.Close();
                Assert.True(hosted.IsDisposed);
                // Closing the host disposes the hosted window without raising CancelRequested.
                Assert.Equal(1, cancels);
            }
        }

        [Fact]
        public void FollowsTheHostAtItsRight()
        {
            using (var host = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 400, 300) })
            using (var form = new TransferForm())
            {
                host.Show();
                form.SetHost(host);
                form.Show();
                Application.DoEvents();
                // The host spans 100..500 by 100..400, so X is 508 and Y is 400 minus the form's
                // height.
                Assert.Equal(new Point(host.Right + 8, host.Bottom - form.Height), form.Location);

                // Moving the host makes Right 550 and Bottom 500, and the form must follow.
                host.Location = new Point(150, 200);
                Application.DoEvents();
                Assert.Equal(new Point(host.Right + 8, host.Bottom - form.Height), form.Location);
                form.CloseFromHost();
            }
        }
    }
}
