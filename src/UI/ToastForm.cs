/*
 * Shows a borderless, topmost notification in the lower-right corner of the primary screen's
 * working area without taking focus. 표시 closes any toast still open, builds a new one, positions
 * it and starts its 6-second lifetime timer. When that timer fires, a 20 ms fade timer lowers
 * opacity until the form closes. Clicking closes the toast and then runs the supplied action.
 * Painting reads Theme.C each time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartSecurityChat.UI
{
    /// <summary>직접 그린 알림 창. 포커스를 뺏지 않고, 작업 영역 오른쪽 아래에 뜬다.</summary>
    public class ToastForm : Form
    {
        /// <summary>
        /// This is the last toast shown; 표시 closes it before showing another.
        /// </summary>
        private static ToastForm 현재;

        private readonly Timer 수명 = new Timer();
        private readonly Timer 페이드 = new Timer();
        private string 이름 = "", 본문 = "", 시각 = "";
        private Action 클릭동작;

        private ToastForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Size = new Size(380, 88);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // The region clips the window to a rounded rectangle of radius 8 built from the 380×88
            // size, so it must be rebuilt if Size changes.
            using (GraphicsPath p = Theme.RoundRect(new Rectangle(0, 0, Width, Height), 8))
                Region = new Region(p);
            Cursor = Cursors.Hand;

            수명.Interval = 6000;
            수명.Tick += (s, e) => { 수명.Stop(); 페이드.Start(); };
            페이드.Interval = 20;
            페이드.Tick += (s, e) =>
            {
                Opacity -= 0.125; // 160ms ≈ 20ms × 8단계
                if (Opacity <= 0) { 페이드.Stop(); Close(); }
            };
            // The action is copied before Close and run after it, so the toast is already closed
            // when the action runs.
            Click += (s, e) => { Action 동작 = 클릭동작; Close(); 동작?.Invoke(); };
            FormClosed += (s, e) => { 수명.Dispose(); 페이드.Dispose(); };   // 닫힌 알림의 타이머가 다시 돌지 않게
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE — 포커스를 훔치지 않는다
                return cp;
            }
        }

        /// <summary>표시. 클릭 시 동작 = 이 알림이 속한 채팅방을 연다.</summary>
        public static void 표시(string 이름, string 본문, Action 클릭)
        {
            try
            {
                if (현재 != null && !현재.IsDisposed) 현재.Close();
                ToastForm 알림 = new ToastForm();
                알림.이름 = 이름 ?? "";
                알림.본문 = 본문 ?? "";
                알림.시각 = DateTime.Now.ToString("MM-dd HH:mm");
                알림.클릭동작 = 클릭;
                Rectangle 작업영역 = Screen.PrimaryScreen.WorkingArea;
                // Example: a 1920×1040 working area at the origin places the toast at (1524, 936),
                // 16 px from the right and bottom edges.
                알림.Location = new Point(작업영역.Right - 알림.Width - 16,
                                         작업영역.Bottom - 알림.Height - 16);
                현재 = 알림;
                알림.Show();
                // The lifetime starts only after Show, so the 6 seconds count from when the toast
                // appears.
                알림.수명.Start();
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // C is read on each paint, so a theme change shows on the next repaint; this form does
            // not subscribe to Theme.변경됨.
            Graphics g = e.Graphics; ThemePalette C = Theme.C;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(C.Surface)) g.FillRectangle(b, ClientRectangle);
            using (Pen pen = new Pen(C.Border))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            Rectangle 마크 = new Rectangle(14, 14, 36, 36);
            using (GraphicsPath p = Theme.RoundRect(마크, 6))
            using (SolidBrush b = new SolidBrush(C.Titlebar)) g.FillPath(b, p);
            // The mark is drawn in a 22×22 box, which is above DrawMark's 20 px threshold, so the
            // cursor dot appears.
            Theme.DrawMark(g, Rectangle.Inflate(마크, -7, -7),
                Color.White, C.Titlebar, C.Accent);
            int 글x = 마크.Right + 12;
            // With 글x at 62, the name box ends 90 px before the right edge, which leaves room for
            // the time text at Width - 92.
            TextRenderer.DrawText(g, 이름, Theme.UI(9.75f, true),
                new Rectangle(글x, 14, Width - 글x - 90, 18), C.Text,
                TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, 시각, Theme.Mono(8.25f),
                new Rectangle(Width - 92, 16, 78, 16), C.TextDisabled,
                TextFormatFlags.Right);
            TextRenderer.DrawText(g, 본문, Theme.UI(9.75f), new Rectangle(글x, 34, Width - 글x - 16, 34),
                C.TextSub, TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, "클릭하여 대화 열기", Theme.UI(8.25f), new Rectangle(글x, Height - 20, Width - 글x - 16, 16),
                C.TextDisabled, TextFormatFlags.Default);
        }
    }
}
