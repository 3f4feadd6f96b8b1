/*
 * Shows a top-most progress window for a transfer and keeps it docked beside a host form. SetHost
 * subscribes to the host's move, resize, minimize and close events, and from then on host
 * movement, this form's own resizing and every progress update recompute the position, clamped to
 * the host screen's working area. UpdateProgress and SetCaption post their changes to the UI
 * thread with BeginInvoke and widen the window to fit the text. A user's attempt to close raises
 * CancelRequested instead of closing; CloseFromHost, which also runs when the host closes, lets
 * the close go through.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Folder_eco
{
    public partial class TransferForm : Form
    {
        // Элементы управления
        private readonly Label lblTitle;
        private readonly ProgressBar prgTotal;
        private readonly Label lblFile;
        private readonly Label lblSpeed;
        private readonly Label lblElapsed;
        private readonly Label lblBytes;
        private readonly Button btnCancel;
        /// <summary>
        /// PAD is the margin from the client edges and GAP the space between rows and neighbouring
        /// controls, both in pixels.
        /// </summary>
        private const int PAD = 12;
        private const int GAP = 8;

        // Связь с основной формой
        private Form _host;                   // к кому прицепиться (обычно Form1)
        private bool _closeByHost = false;    // закрыты из хоста
        /// <summary>
        /// True only while CloseFromHost runs, so OnFormClosing can tell a host close from a user
        /// close even when both report UserClosing.
        /// </summary>
        private bool _closingByHost = false;  // внутренний флаг для закрытия из хоста

        // Событие отмены
        public event Action CancelRequested;

        /// <summary>
        /// Holds the full path of the current file, because lblFile shows only the file name, cut
        /// with an ellipsis.
        /// </summary>
        private readonly ToolTip tip = new ToolTip { ShowAlways = true };

        public TransferForm()
        {
            Text = "Передача";
            FormBorderStyle = FormBorderStyle.Sizable;
            ControlBox = true;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = true;
            // Manual placement, so the Location that RepositionToHost sets is not overridden.
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Size = new Size(620, 150);

            lblTitle = new Label { AutoSize = false, Text = "Копирование…", TextAlign = ContentAlignment.MiddleLeft };
            prgTotal = new ProgressBar { Style = ProgressBarStyle.Continuous };
            lblFile = new Label { AutoSize = false, AutoEllipsis = true };
            lblSpeed = new Label { AutoSize = false, Text = "Скорость: —" };
            lblElapsed = new Label { AutoSize = false, Text = "Время: 00:00:00" };
            lblBytes = new Label { AutoSize = false, TextAlign = ContentAlignment.TopRight };
            btnCancel = new Button { Text = "Отмена" };
            // The button only raises CancelRequested and does not close the form; the subscriber
            // decides what happens next.
            btnCancel.Click += (s, e) => CancelRequested?.Invoke();

            Controls.AddRange(new Control[] { lblTitle, prgTotal, lblFile, lblSpeed, lblElapsed, lblBytes, btnCancel });

            prgTotal.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblBytes.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblSpeed.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblElapsed.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // On any size change and on first show, the controls are laid out again for the new
            // client width and the window is moved back next to the host.
            Resize += (s, e) => { LayoutControls(); RepositionToHost(); };
            SizeChanged += (s, e) => { LayoutControls(); RepositionToHost(); };
            Shown += (s, e) => { LayoutControls(); RepositionToHost(); };
        }

        /// <summary>Прогресс закрывается только из хоста.</summary>
        public void CloseFromHost()
        {
            // The finally block clears the flag even if Close throws, so later user closes are
            // still intercepted.
            _closingByHost = true;
            try { Close(); }
            finally { _closingByHost = false; }
        }

        private void DetachHost()
        {
            // Returns at once when no host is attached, and clears _host at the end, so Dispose,
            // OnFormClosing and SetHost can all call it without unhooking twice.
            if (_host == null) return;
            try { _host.LocationChanged -= HostMovedOrSized; } catch { }
            try { _host.SizeChanged -= HostMovedOrSized; } catch { }
            try { _host.Resize -= HostResized; } catch { }
            try { _host.FormClosed -= HostClosed; } catch { }
            _host = null;
        }

        protected override void Dispose(bool disposing)
        {
            // Unhooking happens only on the managed dispose path.
            if (disposing) DetachHost();
            base.Dispose(disposing);
        }

        /// <summary>Следить за хостом (обычно Form1).</summary>
        public void SetHost(Form host,
                            bool attachRight = true,
                            bool attachBottom = true,
                            int margin = 8)
        {
            // The previous host is unhooked first, so the form never listens to two hosts at once.
            DetachHost();
            _host = host;

            _attachRight = attachRight;
            _attachBottom = attachBottom;
            _margin = margin;

            // A null host is accepted: the form stays detached and RepositionToHost does nothing.
            if (_host != null)
            {
                _host.LocationChanged += HostMovedOrSized;
                _host.SizeChanged += HostMovedOrSized;
                _host.Resize += HostResized;
                _host.FormClosed += HostClosed;
            }

            // Places the window right away instead of waiting for the host to move.
            RepositionToHost();
        }

        public void SetCaption(string caption)
        {
            // Once a handle exists, the update and the resize are posted to the UI thread; before
            // that both run directly.
            var apply = new Action(() => { lblTitle.Text = caption; EnsureAutoWidth(caption, null); });
            if (IsHandleCreated) BeginInvoke(apply);
            else apply();
        }

        /// <summary>Обновить прогресс.</summary>
        public void UpdateProgress(
            long copied, long total,
            string currentFile, long fileBytes, long fileTotal,
            double speedBps, TimeSpan elapsed)
        {
            // A divisor of at least 1 avoids dividing by zero: copied 0, total 0 gives 0%, and the
            // total shown stays 0 B. Copied 512 of 2048 gives 25.
            int pct = (int)Math.Min(100, (copied * 100) / Math.Max(1, total));

            // BeginInvoke needs a window handle, so one is created if the form has not been shown
            // yet.
            if (!this.IsHandleCreated) this.CreateHandle();

            // Posted without waiting; the lambda uses the values captured in this call.
            this.BeginInvoke(new Action(() =>
            {
                // ProgressBar keeps its default 0–100 range, and the clamp keeps a negative pct
                // (for example from a negative copied) inside it.
                prgTotal.Value = Math.Max(0, Math.Min(100, pct));
                lblFile.Text = currentFile != null ? Path.GetFileName(currentFile) : "";
                tip.SetToolTip(lblFile, currentFile ?? "");

                lblSpeed.Text = "Скорость: " + SpeedText(speedBps);
                // Total hours, so 25 hours shows as 25:00:00.
                lblElapsed.Text = $"Время: {(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
                // Example: copied 1536 and total 10485760 show as "1.5 KB / 10 MB".
                lblBytes.Text = FormatSize(copied) + " / " + FormatSize(total);

                // авто-ширина по содержимому
                EnsureAutoWidth(lblTitle.Text, lblFile.Text);

                // EnsureAutoWidth may have changed Width, and the position depends on it when the
                // form is attached to the host's left.
                RepositionToHost();
            }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Закрытие врукопашную -> отмена операции, форма не закрывается
            if (e.CloseReason == CloseReason.UserClosing && !_closeByHost && !_closingByHost)
            {
                // The form stays open and the owner is asked to cancel; the owner is expected to
                // close it later through CloseFromHost.
                e.Cancel = true;
                CancelRequested?.Invoke();
                return;
            }
            // Any other close (from the host, application exit, shutdown) goes ahead and unhooks
            // the host events.
            DetachHost();
            base.OnFormClosing(e);
        }

        // ===== внутренняя логика (хост/позиционирование/минимизация) =====
        private bool _attachRight = true;
        private bool _attachBottom = true;
        /// <summary>
        /// Overwritten by SetHost; these defaults apply only before it is called.
        /// </summary>
        private int _margin = 8;

        private void HostMovedOrSized(object sender, EventArgs e) => RepositionToHost();

        private void HostResized(object sender, EventArgs e)
        {
            if (_host == null) return;

            // Minimizing follows the host; on restore only a minimized form is set back to Normal,
            // so a maximized one keeps its state.
            if (_host.WindowState == FormWindowState.Minimized)
            {
                if (this.WindowState != FormWindowState.Minimized)
                    this.WindowState = FormWindowState.Minimized;
            }
            else
            {
                if (this.WindowState == FormWindowState.Minimized)
                    this.WindowState = FormWindowState.Normal;
                RepositionToHost();
            }
        }

        private void HostClosed(object sender, FormClosedEventArgs e)
        {
            // Exceptions from closing are swallowed so they do not reach the host's FormClosed
            // handling.
            try { CloseFromHost(); } catch { }
        }

        private void RepositionToHost()
        {
            if (_host == null) return;
            // Position is frozen while the host is minimized; HostResized repositions once it is
            // restored.
            if (_host.WindowState == FormWindowState.Minimized) return;

            var hr = _host.Bounds;

            int x, y;

            // Example: host Left 100, Right 900, Bottom 650, form 620×150, margin 8 gives x = 908
            // and y = 500, so the bottom edges line up.
            x = _attachRight ? (hr.Right + _margin) : (hr.Left - this.Width - _margin);
            y = _attachBottom ? (hr.Bottom - this.Height) : hr.Top;

            // Clamps the whole window into the host screen's working area; on a 1280-px-wide area
            // x becomes min(908, 660) = 660, overlapping the host. If the window is larger than
            // the area, Max wins and it sticks to the left or top edge.
            var area = Screen.FromControl(_host).WorkingArea;
            x = Math.Max(area.Left, Math.Min(x, area.Right - this.Width));
            y = Math.Max(area.Top, Math.Min(y, area.Bottom - this.Height));

            this.Location = new Point(x, y);
        }

        private void LayoutControls()
        {
            int right = ClientSize.Width - PAD;

            // Ряд 1: заголовок слева, "Отмена" под правым краем
            btnCancel.Size = new Size(86, 26);
            // Row 1: the title fills the space from PAD to GAP pixels before the button.
            btnCancel.Location = new Point(right - btnCancel.Width, PAD);

            lblTitle.Location = new Point(PAD, PAD);
            lblTitle.Size = new Size(btnCancel.Left - GAP - PAD, btnCancel.Height); // подгонка до кнопки

            // Ряд 2: полоска на всю ширину
            prgTotal.Location = new Point(PAD, lblTitle.Bottom + GAP);
            prgTotal.Size = new Size(ClientSize.Width - PAD - PAD, 16);

            // Ряд 3: имя файла на всю ширину
            lblFile.Location = new Point(PAD, prgTotal.Bottom + GAP);
            lblFile.Size = new Size(ClientSize.Width - PAD - PAD, 18);

            // Ряд 4: скорость + время + справа сумма байт
            int y4 = lblFile.Bottom + GAP;

            lblSpeed.Location = new Point(PAD, y4);
            lblSpeed.Size = new Size(120, 18);

            lblElapsed.Location = new Point(lblSpeed.Right + GAP, y4);
            lblElapsed.Size = new Size(120, 18);

            lblBytes.Location = new Point(ClientSize.Width - PAD - 220, y4);
            lblBytes.Size = new Size(220, 18);
        }

        /// <summary>
        /// Width example: a 300-px title gives 300 + 12 + 12 + 86 = 410, a 500-px file name gives
        /// 524, so the desired width is 524; it is never below 420 and never above 66% of the
        /// screen width, unless that 66% is itself below 420.
        /// </summary>
        private void EnsureAutoWidth(string title, string fileName)
        {
            var area = _host != null
                ? Screen.FromControl(_host).WorkingArea
                : Screen.PrimaryScreen.WorkingArea;

            int minWidth = 420;
            int maxWidth = Math.Max(minWidth, (int)(area.Width * 0.66));

            // ширины
            int btnW = btnCancel?.Width ?? 86;
            int headerRight = PAD + PAD + btnW; // отступы + кнопка
            // A null title is measured as the default caption text.
            int headerText = Measure(title ?? "Копирование…", lblTitle?.Font) + headerRight;

            int fileText = Measure(fileName ?? "", lblFile?.Font) + PAD + PAD;

            int desired = Math.Max(minWidth, Math.Max(headerText, fileText));
            desired = Math.Min(desired, maxWidth);

            // Client widths that differ by under 8 px are left alone, so small text changes don't
            // resize the window each time.
            if (Math.Abs(ClientSize.Width - desired) >= 8)
            {
                ClientSize = new Size(desired, ClientSize.Height);
                LayoutControls();
            }
        }

        private static int Measure(string text, Font f)
        {
            if (string.IsNullOrEmpty(text) || f == null) return 0;
            // The flags include no WordBreak and the proposed size is unbounded, so the text is
            // measured as one line.
            var sz = TextRenderer.MeasureText(
                text, f,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            return Math.Max(0, sz.Width);
        }

        private static string SpeedText(double bps)
        {
            // Example: 1572864 gives "1.5 MB/s", 2048 gives "2.0 KB/s", 500 gives "500 B/s"; the
            // decimal separator follows the current culture.
            if (bps >= 1024.0 * 1024) return $"{bps / 1024 / 1024:0.0} MB/s";
            if (bps >= 1024) return $"{bps / 1024:0.0} KB/s";
            return $"{bps:0} B/s";
        }

        private static string FormatSize(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes; int i = 0;
            // Divides by 1024 until the value is below 1024 or TB is reached, so very large sizes
            // can show more than 1024 TB.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            // One decimal only for units above bytes with values under 10, always with a point
            // separator: 1536 gives "1.5 KB" and 10240 gives "10 KB".
            return v.ToString(v < 10 && i > 0 ? "0.0" : "0", CultureInfo.InvariantCulture) + " " + u[i];
        }
    }
}
