/*
 * Provides the borderless window frame and custom-drawn controls that all read the shared palette
 * Theme.C when they paint. ChromeForm draws its own title bar. Mouse down records whether a
 * caption button, a resize edge or the title strip was hit. Mouse move then drags or resizes from
 * the recorded screen start point, and mouse up triggers a caption button only if it was pressed
 * and released on the same one. FlatButton, InputBox and FlatCheck paint rounded shapes and pick
 * up a new theme on their next repaint, which ChromeForm requests for itself and its children when
 * Theme.변경됨 fires. 채팅항목 is a plain record for one chat bubble.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartSecurityChat.UI
{
    /// <summary>채팅 말풍선 항목</summary>
    public class 채팅항목 {
        public 채팅항목종류 종류;
        public string 보낸이 = "";
        public string 본문 = "";
        public bool 내것;
        public DateTime 시간;
        public string 파일경로 = "";
        public string 파일명 = "";
        public long 파일크기;
        public 파일상태 상태 = 파일상태.완료;
        public double 진행;
        public string 전송ID = "";
        public Color 시스템색 = Color.Empty;
        internal int Y; internal int H;
        internal bool 헤더표시; internal bool 날짜구분;
        internal Rectangle 클릭영역;
        internal Image 썸네일; internal bool 썸네일시도;
    }

    /// <summary>모든 창의 바탕. 테두리 없는 창에 제목 표시줄(로고·제목·최소화/최대화/닫기)을 직접 그린다.
    /// 제목 표시줄을 끌면 이동, 크기조절가능 이면 가장자리·모서리를 끌어 크기를 바꾼다.</summary>
    public class ChromeForm : Form
    {
        /// <summary>
        /// Caption button ids. 없음 means the point is over no button.
        /// </summary>
        enum 단추 { 없음, 최소화, 최대화, 닫기 }
        /// <summary>
        /// The hover value drives highlighting. The pressed value is kept from mouse down so that
        /// release acts only on the same button.
        /// </summary>
        단추 호버단추, 누른단추;
        bool 끄는중;
        AnchorStyles 조절방향;          // None 이면 이동
        Point 끌기시작;                 // 화면 좌표
        /// <summary>
        /// Bounds at drag start. Each move applies the total cursor offset to this value rather
        /// than adding step-by-step deltas.
        /// </summary>
        Rectangle 시작영역;
        Rectangle 이전영역;             // 최대화 전 위치·크기

        public bool 크기조절가능 { get; set; } = true;
        public bool 최대화버튼표시 { get; set; } = true;
        /// <summary>
        /// Derived through S, so it scales the same way as every other measurement.
        /// </summary>
        public int 타이틀높이 { get { return S(36); } }

        public int S(int px) { return Theme.Sx(this, px); }

        public ChromeForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Font = Theme.UI(9f);
            BackColor = Theme.C.Surface;
            // 도킹되는 자식(툴바·사이드바·캔버스)은 제목 표시줄 아래, 가장자리 안쪽에 놓인다
            Padding = new Padding(S(4), 타이틀높이, S(4), S(4));
            // Static event subscription. Dispose removes it, so the event does not keep closed
            // forms reachable.
            Theme.변경됨 += 테마변경;
        }

        void 테마변경()
        {
            // Ignores a theme change raised after the form has been disposed.
            if (IsDisposed) return;
            BackColor = Theme.C.Surface;
            Invalidate(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Theme.변경됨 -= 테마변경;
            base.Dispose(disposing);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The title is drawn in OnPaint, so a text change needs a repaint.
            Invalidate();
        }

        Rectangle 단추영역(단추 b)
        {
            // Buttons are laid out right to left, each 46 scaled pixels wide. Example with width
            // 640 and unscaled pixels: close at 594, maximize at 548, minimize at 502. With
            // maximize hidden, minimize moves to 548 and maximize returns an empty rectangle.
            int w = S(46), x = ClientSize.Width - w;
            if (b == 단추.닫기) return new Rectangle(x, 0, w, 타이틀높이);
            if (최대화버튼표시) { x -= w; if (b == 단추.최대화) return new Rectangle(x, 0, w, 타이틀높이); }
            else if (b == 단추.최대화) return Rectangle.Empty;
            return new Rectangle(x - w, 0, w, 타이틀높이);
        }

        단추 단추찾기(Point p)
        {
            foreach (단추 b in new[] { 단추.최소화, 단추.최대화, 단추.닫기 })
                if (단추영역(b).Contains(p)) return b;
            return 단추.없음;
        }

        AnchorStyles 가장자리찾기(Point p)
        {
            // Only a resizable window in the normal state reports an edge.
            if (!크기조절가능 || WindowState != FormWindowState.Normal) return AnchorStyles.None;
            int 폭 = S(4);
            AnchorStyles a = AnchorStyles.None;
            // Within one axis the two sides exclude each other, but the axes combine, so corners
            // give two flags. The band is 4 scaled pixels wide, inside the client area.
            if (p.X < 폭) a |= AnchorStyles.Left; else if (p.X >= ClientSize.Width - 폭) a |= AnchorStyles.Right;
            if (p.Y < 폭) a |= AnchorStyles.Top; else if (p.Y >= ClientSize.Height - 폭) a |= AnchorStyles.Bottom;
            return a;
        }

        static Cursor 조절커서(AnchorStyles a)
        {
            bool 좌우 = (a & (AnchorStyles.Left | AnchorStyles.Right)) != 0;
            bool 상하 = (a & (AnchorStyles.Top | AnchorStyles.Bottom)) != 0;
            // Top-left and bottom-right corners use the NWSE cursor, and the other two corners use
            // NESW.
            if (좌우 && 상하)
                return a == (AnchorStyles.Left | AnchorStyles.Top) || a == (AnchorStyles.Right | AnchorStyles.Bottom)
                    ? Cursors.SizeNWSE : Cursors.SizeNESW;
            return 좌우 ? Cursors.SizeWE : 상하 ? Cursors.SizeNS : Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            누른단추 = 단추찾기(e.Location);
            if (누른단추 != 단추.없음) return;
            조절방향 = 가장자리찾기(e.Location);
            // With no edge hit, a drag starts only on the title strip of a normal window, so a
            // maximized window cannot be dragged by its title.
            if (조절방향 == AnchorStyles.None && (e.Y >= 타이틀높이 || WindowState != FormWindowState.Normal)) return;
            끄는중 = true;
            // Uses screen coordinates because the form moves under the cursor, which would shift
            // client coordinates mid-drag.
            끌기시작 = Cursor.Position;
            시작영역 = Bounds;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (끄는중)
            {
                int dx = Cursor.Position.X - 끌기시작.X, dy = Cursor.Position.Y - 끌기시작.Y;
                if (조절방향 == AnchorStyles.None) { Location = new Point(시작영역.X + dx, 시작영역.Y + dy); return; }
                Rectangle r = 시작영역;
                int 최소폭 = Math.Max(MinimumSize.Width, S(160)), 최소높이 = Math.Max(MinimumSize.Height, 타이틀높이 * 2);
                // Left and top drags move the origin so the opposite edge stays put, and sizes are
                // clamped. Example: width 500, left edge dragged right by 400 gives w = max(160,
                // 100) = 160 and X = right - 160.
                if ((조절방향 & AnchorStyles.Left) != 0) { int w = Math.Max(최소폭, r.Width - dx); r.X = r.Right - w; r.Width = w; }
                if ((조절방향 & AnchorStyles.Right) != 0) r.Width = Math.Max(최소폭, r.Width + dx);
                if ((조절방향 & AnchorStyles.Top) != 0) { int h = Math.Max(최소높이, r.Height - dy); r.Y = r.Bottom - h; r.Height = h; }
                if ((조절방향 & AnchorStyles.Bottom) != 0) r.Height = Math.Max(최소높이, r.Height + dy);
                Bounds = r;
                return;
            }
            // When not dragging, this updates the resize cursor and repaints only the title strip
            // when the hovered button changes.
            Cursor = 조절커서(가장자리찾기(e.Location));
            단추 h2 = 단추찾기(e.Location);
            if (h2 != 호버단추) { 호버단추 = h2; Invalidate(new Rectangle(0, 0, ClientSize.Width, 타이틀높이)); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            끄는중 = false;
            단추 b = 단추찾기(e.Location);
            bool 같은단추 = b == 누른단추;
            누른단추 = 단추.없음;
            // Press and release must land on the same caption button, so sliding off a button
            // cancels it.
            if (!같은단추 || b == 단추.없음) return;
            if (b == 단추.닫기) Close();
            else if (b == 단추.최소화) WindowState = FormWindowState.Minimized;
            else
            {
                // 최대화 = 작업 영역 채우기, 다시 누르면 이전 크기 (창 관리자에 기대지 않는다)
                Rectangle 화면 = Screen.FromControl(this).WorkingArea;
                // Restores only when the window exactly fills the work area and a previous size is
                // stored. If the window was moved since maximizing, the press maximizes again and
                // overwrites 이전영역.
                if (Bounds == 화면 && !이전영역.IsEmpty) Bounds = 이전영역;
                else { 이전영역 = Bounds; Bounds = 화면; }
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (호버단추 != 단추.없음) { 호버단추 = 단추.없음; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ThemePalette p = Theme.C;
            int h = 타이틀높이;
            using (var b = new SolidBrush(p.Titlebar)) g.FillRectangle(b, 0, 0, ClientSize.Width, h);
            int 마크 = S(20);
            Theme.DrawMark(g, new Rectangle(S(10), (h - 마크) / 2, 마크, 마크), Color.White, p.Titlebar, p.Accent);
            int 글x = S(10) + 마크 + S(8);
            // The text width stops at the minimize button, so long titles are ellipsized before
            // the caption buttons.
            TextRenderer.DrawText(g, Text, Theme.UI(9f, true), new Rectangle(글x, 0, 단추영역(단추.최소화).X - 글x, h),
                Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (단추 종류 in new[] { 단추.최소화, 단추.최대화, 단추.닫기 })
            {
                Rectangle r = 단추영역(종류);
                // Skips the hidden maximize button.
                if (r.IsEmpty) continue;
                if (종류 == 호버단추)
                    using (var b = new SolidBrush(종류 == 단추.닫기 ? p.Error : Color.FromArgb(40, Color.White))) g.FillRectangle(b, r);
                int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, k = S(5);
                using (var pen = new Pen(Color.White, 1.2f))
                {
                    if (종류 == 단추.최소화) g.DrawLine(pen, cx - k, cy, cx + k, cy);
                    else if (종류 == 단추.최대화) g.DrawRectangle(pen, cx - k, cy - k, k * 2, k * 2);
                    else { g.DrawLine(pen, cx - k, cy - k, cx + k, cy + k); g.DrawLine(pen, cx - k, cy + k, cx + k, cy - k); }
                }
            }
            // Border drawn one pixel in so the right and bottom lines fall inside the client area.
            using (var pen = new Pen(p.Border)) g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            g.SmoothingMode = SmoothingMode.Default;
            // Calls the base last so Paint subscribers, such as the settings form's handler, draw
            // over the frame.
            base.OnPaint(e);
        }
    }

    /// <summary>직접 그린 둥근 버튼. Kind 에 따라 Primary·Secondary·Danger·Ghost 로 칠한다.</summary>
    public class FlatButton : Button
    {
        bool 호버;
        public ButtonKind Kind { get; set; }

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { 호버 = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { 호버 = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ThemePalette p = Theme.C;
            // Fills the whole rectangle first so the corners outside the rounded shape match the
            // surface.
            using (var b = new SolidBrush(p.Surface)) g.FillRectangle(b, ClientRectangle);
            Color 채움 = Color.Empty, 선 = Color.Empty, 글자 = Color.White;
            switch (Kind)
            {
                case ButtonKind.Primary: 채움 = 호버 ? p.PrimaryHover : p.Primary; break;
                case ButtonKind.Danger: 채움 = 호버 ? ControlPaint.Dark(p.Error, 0.1f) : p.Error; break;
                case ButtonKind.Secondary: 채움 = 호버 ? p.RowHover : p.Surface; 선 = p.Border; 글자 = p.Text; break;
                // Any other kind has no outline and no fill until hovered.
                default: 채움 = 호버 ? p.RowHover : Color.Empty; 글자 = p.Text; break;
            }
            // A disabled button gets the muted fill only if it had a fill. Its text switches to
            // the disabled color.
            if (!Enabled) { if (!채움.IsEmpty) 채움 = p.Muted; 글자 = p.TextDisabled; }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath 경로 = Theme.RoundRect(ClientRectangle, 6))
            {
                if (!채움.IsEmpty) using (var b = new SolidBrush(채움)) g.FillPath(b, 경로);
                if (!선.IsEmpty) using (var pen = new Pen(선)) g.DrawPath(pen, 경로);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, 글자,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // The focus ring is drawn 3 pixels inside the edge so it stays within the rounded
            // shape.
            if (Focused) Theme.DrawFocusRing(g, Rectangle.Inflate(ClientRectangle, -3, -3));
        }
    }

    /// <summary>둥근 테두리 안의 TextBox. 비어 있는 동안 플레이스홀더를 보이고, 포커스 중에는 Accent 테두리.</summary>
    public class InputBox : Control
    {
        /// <summary>
        /// Borderless, so the rounded outline this control paints is the visible frame.
        /// </summary>
        public TextBox Inner { get; } = new TextBox { BorderStyle = BorderStyle.None };
        readonly Label 안내 = new Label { TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.IBeam };

        public string 플레이스홀더 { get { return 안내.Text; } set { 안내.Text = value; } }

        public InputBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Inner.Font = Theme.UI(10f);
            // The placeholder shows only while the text is empty. Setting Text from code triggers
            // this too.
            Inner.TextChanged += (s, e) => 안내.Visible = Inner.Text.Length == 0;
            // A font change alters the TextBox height, so layout is redone.
            Inner.FontChanged += (s, e) => 배치();
            Inner.Enter += (s, e) => Invalidate();
            Inner.Leave += (s, e) => Invalidate();
            안내.Click += (s, e) => Inner.Focus();
            Controls.Add(안내);   // 먼저 넣은 쪽이 위 — 플레이스홀더가 빈 TextBox 를 덮는다
            Controls.Add(Inner);
            색맞춤();
        }

        void 배치()
        {
            int 여백 = Theme.Sx(this, 10);
            // A single-line TextBox takes its height from its font, so it is centered vertically.
            // Width is clamped to at least 1.
            Inner.SetBounds(여백, (Height - Inner.Height) / 2, Math.Max(1, Width - 여백 * 2), Inner.Height);
            안내.Font = Inner.Font;
            // The placeholder covers the text area with a 2-pixel inset and uses the same font, so
            // hint and typed text line up.
            안내.SetBounds(Inner.Left + 2, 1, Math.Max(1, Inner.Width - 2), Math.Max(1, Height - 2));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            배치();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click anywhere in the padding focuses the inner box.
            Inner.Focus();
        }

        /// <summary>현재 팔레트를 다시 입힌다(테마 변경 뒤).</summary>
        public void 적용()
        {
            색맞춤();
            Invalidate();
        }

        void 색맞춤()
        {
            ThemePalette p = Theme.C;
            // A disabled inner box gets the muted background, and the placeholder follows.
            Color 배경 = Inner.Enabled ? p.Surface : p.Muted;
            // Assigns only on a real change, because 색맞춤 runs on every paint and setting a child's
            // color makes it repaint.
            if (Inner.BackColor != 배경) Inner.BackColor = 배경;
            if (Inner.ForeColor != p.Text) Inner.ForeColor = p.Text;
            if (안내.BackColor != 배경) 안내.BackColor = 배경;
            if (안내.ForeColor != p.TextDisabled) 안내.ForeColor = p.TextDisabled;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            색맞춤();
            Graphics g = e.Graphics;
            ThemePalette p = Theme.C;
            using (var b = new SolidBrush(p.Surface)) g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath 경로 = Theme.RoundRect(ClientRectangle, 6))
            {
                // Fills with the inner box's color so the padding around the TextBox blends with
                // it.
                using (var b = new SolidBrush(Inner.BackColor)) g.FillPath(b, 경로);
                // A focused box gets a thicker Accent border. The Enter and Leave handlers
                // invalidate so the border switches.
                using (var pen = new Pen(Inner.Focused ? p.Accent : p.InputBorder, Inner.Focused ? 1.5f : 1f)) g.DrawPath(pen, 경로);
            }
        }
    }

    /// <summary>직접 그린 체크 상자와 글. 클릭하면 체크가 뒤집힌다.</summary>
    public class FlatCheck : Control
    {
        bool 체크값;
        public event EventHandler 체크변경;

        public bool 체크
        {
            get { return 체크값; }
            set
            {
                // Setting the same value does nothing: no repaint and no event.
                if (체크값 == value) return;
                체크값 = value;
                Invalidate();
                // Raised for assignments from code as well as clicks.
                체크변경?.Invoke(this, EventArgs.Empty);
            }
        }

        public FlatCheck()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Font = Theme.UI(9.75f);
            Cursor = Cursors.Hand;
        }

        protected override void OnClick(EventArgs e)
        {
            // Toggles before base.OnClick, so Click subscribers already see the new value.
            체크 = !체크;
            base.OnClick(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ThemePalette p = Theme.C;
            // Uses the parent's background when one exists, so the control blends into whatever it
            // sits on.
            using (var b = new SolidBrush(Parent != null ? Parent.BackColor : p.Surface)) g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The box is 18 scaled pixels and vertically centered.
            int 크기 = Theme.Sx(this, 18);
            var rc = new Rectangle(1, (Height - 크기) / 2, 크기, 크기);
            using (GraphicsPath 경로 = Theme.RoundRect(rc, 4))
            {
                using (var b = new SolidBrush(체크 ? p.Primary : p.Surface)) g.FillPath(b, 경로);
                using (var pen = new Pen(체크 ? p.Primary : p.InputBorder)) g.DrawPath(pen, 경로);
            }
            if (체크)
                using (var pen = new Pen(Color.White, 1.8f))
                {
                    // The check-mark points are fixed pixel offsets inside the box and do not
                    // scale with it.
                    g.DrawLine(pen, rc.X + 4, rc.Y + 9, rc.X + 7, rc.Y + 12);
                    g.DrawLine(pen, rc.X + 7, rc.Y + 12, rc.X + 13, rc.Y + 5);
                }
            // The label starts 8 scaled pixels right of the box and is ellipsized at the control's
            // width.
            int 글x = rc.Right + Theme.Sx(this, 8);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(글x, 0, Width - 글x, Height), p.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>더블 버퍼링·크기 변경 시 다시 그리기가 켜진 Panel.</summary>
    public class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
