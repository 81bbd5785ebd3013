/*
 * Lets the user drag out a rectangle on one monitor's content and hands it back as a bitmap. The
 * constructor picks a monitor with PickTargetScreen, sizes the borderless form to it and copies
 * its pixels into _snapshot. OnPaint shows that copy dimmed, with the dragged region left
 * undimmed. The mouse handlers grow _selection in client coordinates, which match snapshot pixels
 * because the form covers exactly the captured bounds. A mouse-up on a region of at least 8 by 8
 * sets Confirmed and closes the form, after which the caller calls Crop.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MedAssistantShell
{
    /// <summary>
    /// Fullscreen image cropper. Gets its pixels by copying the current
    /// screen content. Drag to select; releasing the mouse confirms, Esc cancels.
    /// </summary>
    public class SelectionForm : Form
    {
        /// <summary>
        /// Owned by the form and released in Dispose. Crop and OnPaint both read it, so Crop has to
        /// run before the form is disposed.
        /// </summary>
        private readonly Bitmap _snapshot;
        private readonly Rectangle _targetBounds;

        private Point _start;
        private bool _dragging;
        /// <summary>
        /// Client coordinates with non-negative width and height, normalized in OnMouseMove. Empty
        /// when there is no usable drag.
        /// </summary>
        private Rectangle _selection;
        private bool _confirmed;

        // Frame the selector window on the monitor that currently holds the
        // "Q1" window, not just the primary screen.
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Picks the monitor holding the centre of the visible "Q1" window, else the one under the
        /// cursor, else the primary screen. An exception in either lookup is swallowed and falls
        /// through to the next choice.
        /// </summary>
        internal static Screen PickTargetScreen()
        {
            try
            {
                IntPtr hwnd = FindWindow(null, "Q1");
                RECT rect;
                // A minimized window is skipped, so the cursor lookup decides instead.
                if (hwnd != IntPtr.Zero && !IsIconic(hwnd) && GetWindowRect(hwnd, out rect))
                {
                    // For example, a window spanning x -1900 to -100 has centre x -1000, which
                    // selects a monitor placed left of the primary one.
                    Point center = new Point((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
                    foreach (Screen s in Screen.AllScreens)
                    {
                        if (s.Bounds.Contains(center)) return s;
                    }
                }
            }
            catch { }

            try
            {
                Point cursor = Cursor.Position;
                foreach (Screen s in Screen.AllScreens)
                {
                    if (s.Bounds.Contains(cursor)) return s;
                }
            }
            catch { }

            return Screen.PrimaryScreen;
        }

        /// <summary>
        /// True only after a mouse-up on a selection of at least 8 by 8. Escape, or closing the
        /// form any other way, leaves it false.
        /// </summary>
        public bool Confirmed
        {
            get { return _confirmed; }
        }

        public SelectionForm()
        {
            Screen target = PickTargetScreen();
            _targetBounds = target.Bounds;

            // The form must cover exactly the captured bounds so that client coordinates map one
            // to one onto snapshot pixels. The manual start position keeps these bounds as set.
            Bounds = _targetBounds;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;

            // Snapshot the screen BEFORE we show ourselves on top of it.
            _snapshot = new Bitmap(_targetBounds.Width, _targetBounds.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(_snapshot))
            {
                g.CopyFromScreen(_targetBounds.Left, _targetBounds.Top, 0, 0, _targetBounds.Size);
            }
        }

        /// <summary>Crop of the confirmed selection, or null if cancelled.</summary>
        public Bitmap Crop()
        {
            if (!_confirmed || _selection.Width < 2 || _selection.Height < 2) return null;
            // The new bitmap is independent of _snapshot and belongs to the caller to dispose.
            var output = new Bitmap(_selection.Width, _selection.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(output))
            {
                g.DrawImage(_snapshot, new Rectangle(0, 0, _selection.Width, _selection.Height),
                    _selection, GraphicsUnit.Pixel);
            }
            return output;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Stretches the snapshot over the client area, which is a one-to-one copy because both
            // have the same size.
            g.DrawImage(_snapshot, ClientRectangle, new Rectangle(0, 0, _snapshot.Width, _snapshot.Height), GraphicsUnit.Pixel);

            using (var shade = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
            {
                g.FillRectangle(shade, ClientRectangle);
            }

            if (_selection.Width > 0 && _selection.Height > 0)
            {
                // Same source and destination rectangle, so the selected area is painted undimmed
                // on top of the shade.
                g.DrawImage(_snapshot, _selection, _selection, GraphicsUnit.Pixel);
                using (var pen = new Pen(Color.FromArgb(20, 184, 166), 2f))
                {
                    g.DrawRectangle(pen, _selection);
                }
                string label = _selection.Width + " × " + _selection.Height;
                using (var font = new Font("Microsoft YaHei UI", 9f))
                using (var brush = new SolidBrush(Color.White))
                using (var bg = new SolidBrush(Color.FromArgb(200, 15, 118, 110)))
                {
                    SizeF s = g.MeasureString(label, font);
                    float lx = _selection.Left;
                    float ly = _selection.Top - s.Height - 6;
                    // If the label would rise above the top edge, it moves below the selection.
                    // With Top 10 and a text height of 16, ly is -12, so the label goes to Bottom
                    // + 4.
                    if (ly < 2) ly = _selection.Bottom + 4;
                    g.FillRectangle(bg, lx, ly, s.Width + 10, s.Height + 2);
                    g.DrawString(label, font, brush, lx + 5, ly + 1);
                }
            }
            else
            {
                using (var font = new Font("Microsoft YaHei UI", 12f))
                using (var brush = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                {
                    string tip = "拖拽框选要识别的那块画面    Esc 取消";
                    SizeF s = g.MeasureString(tip, font);
                    // Centred horizontally, 40 pixels from the top, and shown only while the
                    // selection has no area.
                    g.DrawString(tip, font, brush, (ClientSize.Width - s.Width) / 2, 40);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _start = e.Location;
            // A zero-size rectangle at the press point replaces any earlier selection.
            _selection = new Rectangle(e.Location, new Size(0, 0));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_dragging) return;
            // Normalizes to a top-left origin so a drag works in any direction. Start (100,50)
            // with the cursor at (40,80) gives x 40, y 50, width 60, height 30.
            int x = Math.Min(_start.X, e.X);
            int y = Math.Min(_start.Y, e.Y);
            int w = Math.Abs(e.X - _start.X);
            int h = Math.Abs(e.Y - _start.Y);
            _selection = new Rectangle(x, y, w, h);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            // A drag this small counts as a click: the selection is cleared and the form stays
            // open for another try.
            if (_selection.Width < 8 || _selection.Height < 8)
            {
                _selection = Rectangle.Empty;
                Invalidate();
                return;
            }
            _confirmed = true;
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Closing with false makes Crop return null whatever the selection holds.
                _confirmed = false;
                Close();
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the snapshot is released here. Bitmaps returned by Crop are separate and stay
            // with the caller.
            if (disposing && _snapshot != null) _snapshot.Dispose();
            base.Dispose(disposing);
        }
    }
}
