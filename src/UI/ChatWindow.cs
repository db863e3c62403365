/*
 * Builds one conversation window: a caller-supplied canvas fills the form, and a bottom strip
 * holds a multi-line text box with send and file buttons placed by 배치. The window sends nothing
 * itself. Typing, button clicks and file drops are raised as events carrying this window, and the
 * box is cleared after 텍스트전송 fires, even for empty text. A close by the user only hides the form
 * unless 강제종료 has been set first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartSecurityChat.UI
{
    /// <summary>대화 하나의 창. 가운데 ChatCanvas, 아래 여러 줄 입력과 전송·파일 버튼.
    /// 강제종료 가 false 인 동안 사용자가 닫으면 숨기기만 해서 대화가 남는다.</summary>
    public class ChatWindow : ChromeForm
    {
        public event Action<ChatWindow, string> 텍스트전송;
        public event Action<ChatWindow> 파일요청;
        public event Action<ChatWindow, string[]> 파일드롭;
        public event Action<ChatWindow> 활성화됨;
        public bool 강제종료;

        readonly DoubleBufferedPanel 입력영역 = new DoubleBufferedPanel();
        readonly TextBox 입력 = new TextBox { Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical };
        readonly FlatButton 버튼전송 = new FlatButton { Kind = ButtonKind.Primary, Text = "전송" };
        readonly FlatButton 버튼파일 = new FlatButton { Kind = ButtonKind.Secondary, Text = "파일" };

        public ChatWindow(string 이름, string 제목, ChatCanvas 캔버스)
        {
            Name = 이름;
            Text = 제목;
            ClientSize = new Size(S(520), S(640));
            MinimumSize = new Size(S(360), S(360));
            StartPosition = FormStartPosition.CenterScreen;

            입력.Font = Theme.UI(10f);
            // Enter = 전송, Shift+Enter = 줄바꿈
            입력.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; 전송(); } };
            버튼전송.Click += (s, e) => 전송();
            버튼파일.Click += (s, e) => 파일요청?.Invoke(this);

            입력영역.Height = S(96);
            입력영역.Dock = DockStyle.Bottom;
            입력영역.Controls.Add(입력);
            입력영역.Controls.Add(버튼전송);
            입력영역.Controls.Add(버튼파일);
            입력영역.Resize += (s, e) => 배치();
            입력영역.Paint += 입력영역그리기;
            입력.Enter += (s, e) => 입력영역.Invalidate();   // 테두리 색(포커스 Accent) 갱신
            입력.Leave += (s, e) => 입력영역.Invalidate();

            // 창 어디에 놓아도 파일 전송
            foreach (Control c in new Control[] { this, 캔버스, 입력 })
            {
                c.AllowDrop = true;
                // Only file drops are accepted; other dragged data such as text shows the no-drop
                // cursor.
                c.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                c.DragDrop += (s, e) =>
                {
                    var 경로들 = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (경로들 != null && 경로들.Length > 0) 파일드롭?.Invoke(this, 경로들);
                };
            }

            // Dock 순서: Fill 먼저, Bottom 나중
            Controls.Add(캔버스);
            // WinForms docks later-added controls first, so the Bottom strip claims its height
            // before the Fill canvas takes the space left above it.
            Controls.Add(입력영역);
            배치();
            FormClosing += (s, e) =>
            {
                // Closes from code or from Windows shutdown pass through; only a user close
                // becomes a hide, so the window and its canvas survive for 보이기.
                if (!강제종료 && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };
        }

        void 배치()
        {
            int w = 입력영역.Width, h = 입력영역.Height, 버튼폭 = S(72);
            // The box keeps a 20px margin and leaves room for the 72px button column plus an 8px
            // gap, e.g. a 520-wide strip at scale 1 gives a 400-wide box; Math.Max keeps both
            // sizes at least 1 when the strip is tiny.
            입력.SetBounds(S(20), S(20), Math.Max(1, w - S(40) - 버튼폭 - S(8)), Math.Max(1, h - S(40)));
            버튼전송.SetBounds(w - S(12) - 버튼폭, S(12), 버튼폭, S(36));
            버튼파일.SetBounds(w - S(12) - 버튼폭, S(52), 버튼폭, S(32));
        }

        void 입력영역그리기(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ThemePalette p = Theme.C;
            입력.BackColor = p.Surface;
            입력.ForeColor = p.Text;
            using (var b = new SolidBrush(p.Surface)) g.FillRectangle(b, 입력영역.ClientRectangle);
            using (var pen = new Pen(p.Border)) g.DrawLine(pen, 0, 0, 입력영역.Width, 0);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rounded border is drawn 8px outside the text box, and the Enter and Leave
            // invalidations switch it between the accent and normal colors.
            using (var 경로 = Theme.RoundRect(Rectangle.Inflate(입력.Bounds, S(8), S(8)), 6))
            using (var pen = new Pen(입력.Focused ? p.Accent : p.InputBorder)) g.DrawPath(pen, 경로);
        }

        void 전송()
        {
            텍스트전송?.Invoke(this, 입력.Text);
            입력.Clear();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            활성화됨?.Invoke(this);
        }

        /// <summary>숨겼거나 최소화한 창을 다시 보이고 앞으로 가져온다.</summary>
        public void 보이기()
        {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            입력.Focus();
        }

        public void 이름갱신(string 새이름)
        {
            Name = 새이름;
            Text = 새이름 + " — SmartSecurityChat";
        }
    }
}
