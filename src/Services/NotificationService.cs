/*
 * Shows one borderless, always-on-top popup at the bottom right of the primary screen, reused for
 * every message and progress bar. The constructing thread owns the form, and every public method
 * goes through OnUiThread, so calls from other threads, such as the upload thread, are marshalled
 * onto it. A new message replaces the old one and restarts the auto-hide countdown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SEA.App.Services
{
    public class NotificationService
    {
        private const int AutoHideMilliseconds = 5000;
        private readonly Form _popup;
        private readonly Label _label;
        private readonly ProgressBar _progressBar;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so HidePopup runs there directly.
        /// </summary>
        private readonly Timer _hideTimer = new Timer {Interval = AutoHideMilliseconds};

        public NotificationService()
        {
            _label = new Label {Dock = DockStyle.Fill, Padding = new Padding(10), Font = new Font(FontFamily.GenericSansSerif, 10)};
            _progressBar = new ProgressBar {Dock = DockStyle.Bottom, Height = 12};
            _popup = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.White,
                Size = new Size(340, 110)
            };
            _popup.Controls.Add(_label);
            _popup.Controls.Add(_progressBar);
            // Forces the window handle to exist on this thread now. Without it, InvokeRequired
            // would be false before the first Show, and calls from other threads would touch the
            // form directly.
            _ = _popup.Handle;
            _hideTimer.Tick += (sender, e) => HidePopup();
        }

        public void Info(string message, bool autoHide)
        {
            Show(message, false, autoHide, Color.Black);
        }

        public void InfoWithProgressBar(string message, bool autoHide)
        {
            Show(message, true, autoHide, Color.Black);
        }

        public void Error(string message)
        {
            // Errors always hide after five seconds.
            Show(message, false, true, Color.DarkRed);
        }

        public void SetProgressBar(int progress)
        {
            // Clamped to the bar's range of 0 to 100, so 120 shows as 100 and -5 as 0.
            OnUiThread(() => _progressBar.Value = Math.Max(0, Math.Min(100, progress)));
        }

        public void HidePopup()
        {
            OnUiThread(() =>
            {
                _hideTimer.Stop();
                _popup.Hide();
            });
        }

        public bool ShowVersionMismatchDialog()
        {
            var result = DialogResult.None;
            // Invoke waits until the dialog closes, so result is set before the return; the popup
            // owns the box.
            OnUiThread(() => result = MessageBox.Show(_popup, "A newer version of Lannolia Edit is required. Do you want to update now?",
                "Lannolia Edit", MessageBoxButtons.YesNo, MessageBoxIcon.Question));
            return result == DialogResult.Yes;
        }

        private void Show(string message, bool withProgressBar, bool autoHide, Color color)
        {
            OnUiThread(() =>
            {
                // Stopping first makes a later message restart the five-second countdown. With
                // autoHide false, the popup stays until HidePopup is called.
                _hideTimer.Stop();
                _label.Text = message;
                _label.ForeColor = color;
                _progressBar.Value = 0;
                _progressBar.Visible = withProgressBar;
                var workingArea = Screen.PrimaryScreen.WorkingArea;
                // 10 pixels in from the bottom right of the working area, which leaves out the
                // taskbar.
                _popup.Location = new Point(workingArea.Right - _popup.Width - 10, workingArea.Bottom - _popup.Height - 10);
                _popup.Show();
                // Lets the popup paint at once, even when the caller keeps the UI thread busy
                // right after.
                Application.DoEvents();
                if (autoHide)
                    _hideTimer.Start();
            });
        }

        private void OnUiThread(Action action)
        {
            // True only on a thread other than the one that created the handle; Invoke blocks
            // until the action has run.
            if (_popup.InvokeRequired)
                _popup.Invoke(action);
            else
                action();
        }
    }
}
