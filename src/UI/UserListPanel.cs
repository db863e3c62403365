/*
 * Draws the main sidebar entirely by hand and turns mouse input into selection, scrolling, and
 * open or refresh requests. 갱신 replaces the rows with group rooms first and connected users after
 * them, and swaps in the unread and preview dictionaries, all keyed by row name. 계정설정 and 상태설정
 * feed the header and the status line. Rows have a fixed height, so hit testing, scrolling and
 * painting all derive row positions from the same header height, row height and scroll offset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartSecurityChat.UI
{
    /// <summary>메인 창 사이드바. 위: 내 계정(아바타·이름·모드 배지·새로고침), 가운데: 그룹방과 접속자 행
    /// (미리보기·시각·안 읽음 배지), 아래: 접속 상태줄. 행을 더블클릭하면 열기요청.</summary>
    public class UserListPanel : Control
    {
        public class 행항목
        {
            public string 이름;
            public bool 그룹;
            public int 참여자수;
        }

        public class 미리보기항목
        {
            public string 텍스트;
            public string 시각;
        }

        public bool 폭조절가능 { get; set; }
        /// <summary>
        /// Optional lookup from a user name to a picture; it is never called for group rows, and
        /// any exception it throws falls back to the drawn placeholder.
        /// </summary>
        public Func<string, Image> 아바타조회;
        public event Action<string, bool> 열기요청;
        public event Action 새로고침요청;

        readonly List<행항목> 행들 = new List<행항목>();
        Dictionary<string, int> 안읽음 = new Dictionary<string, int>();
        Dictionary<string, 미리보기항목> 미리보기 = new Dictionary<string, 미리보기항목>();
        string 내이름 = "", 주소 = "", 접속문구 = "";
        bool 서버모드, 연결됨;
        int 스크롤, 호버 = -1;
        /// <summary>
        /// Holds the selected row's name, not its index, so the highlight follows that row across
        /// 갱신 calls for as long as the name remains.
        /// </summary>
        string 선택;

        public UserListPanel()
        {
            // UserPaint with double buffering lets OnPaint draw everything without flicker, and
            // ResizeRedraw repaints whenever the sidebar is resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        int S(int px) { return Theme.Sx(this, px); }
        int 머리h { get { return S(64); } }
        int 행h { get { return S(60); } }
        int 상태h { get { return S(30); } }
        Rectangle 새로고침영역 { get { return new Rectangle(Width - S(72), S(20), S(60), S(24)); } }

        public void 계정설정(string 이름, bool 서버모드값)
        {
            내이름 = 이름 ?? "";
            서버모드 = 서버모드값;
            Invalidate();
        }

        public void 갱신(List<string> 접속자, List<행항목> 그룹행, Dictionary<string, int> 안읽음값, Dictionary<string, 미리보기항목> 미리보기값)
        {
            행들.Clear();
            if (그룹행 != null) 행들.AddRange(그룹행);
            if (접속자 != null) foreach (string n in 접속자) 행들.Add(new 행항목 { 이름 = n });
            안읽음 = 안읽음값 ?? new Dictionary<string, int>();
            미리보기 = 미리보기값 ?? new Dictionary<string, 미리보기항목>();
            // Clamping the old offset keeps the view from pointing past the end of the list when
            // rows were removed.
            스크롤 = Math.Max(0, Math.Min(스크롤, 최대스크롤()));
            Invalidate();
        }

        public void 상태설정(string 주소값, string 접속문구값, bool 연결됨값)
        {
            주소 = 주소값 ?? "";
            접속문구 = 접속문구값 ?? "";
            연결됨 = 연결됨값;
            Invalidate();
        }

        /// <summary>
        /// Example at scale 1: 10 rows of 60 are 600; a 500-high panel leaves 500-64-30 = 406 for
        /// rows, so the largest offset is 194.
        /// </summary>
        int 최대스크롤() { return Math.Max(0, 행들.Count * 행h - (Height - 머리h - 상태h)); }

        int 행인덱스(Point pt)
        {
            if (pt.Y < 머리h || pt.Y >= Height - 상태h) return -1;
            // Example: with 스크롤 120, a point at y 200 gives (200-64+120)/60 = 4, the fifth row;
            // points in the header, in the status line, or below the last row give -1.
            int i = (pt.Y - 머리h + 스크롤) / 행h;
            return i < 행들.Count ? i : -1;
        }

        // 사진이 있으면 원형으로 자르고, 없으면 그라데이션 원에 첫 글자
        void 아바타그리기(Graphics g, Rectangle r, string 이름, bool 그룹)
        {
            Image 사진 = null;
            try { if (!그룹 && 아바타조회 != null) 사진 = 아바타조회(이름); } catch { }
            if (사진 != null)
            {
                using (var 원 = new GraphicsPath())
                {
                    원.AddEllipse(r);
                    // The current clip is saved and restored so the circular clip does not affect
                    // later drawing; the saved Region is disposed because the Clip getter returns
                    // a new Region each time.
                    Region 기존 = g.Clip; g.SetClip(원, CombineMode.Intersect);
                    g.DrawImage(사진, r);
                    g.Clip = 기존; 기존.Dispose();
                }
                return;
            }
            using (var b = new LinearGradientBrush(r, Theme.C.Primary, Theme.C.Accent, 135f))
            {
                if (그룹) using (GraphicsPath 경로 = Theme.RoundRect(r, S(8))) g.FillPath(b, 경로);
                else g.FillEllipse(b, r);
            }
            // Group rows show #, empty names show ?, and other rows show the name's first UTF-16
            // character.
            string 글 = 그룹 ? "#" : (string.IsNullOrEmpty(이름) ? "?" : 이름.Substring(0, 1));
            TextRenderer.DrawText(g, 글, Theme.UI(10f, true), r, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ThemePalette p = Theme.C;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(p.Surface)) g.FillRectangle(b, ClientRectangle);

            // ---- 내 계정 ----
            아바타그리기(g, new Rectangle(S(14), S(12), S(40), S(40)), 내이름, false);
            TextRenderer.DrawText(g, 내이름, Theme.UI(10.5f, true), new Rectangle(S(64), S(10), Width - S(64) - S(80), S(22)),
                p.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.DrawBadge(g, new Rectangle(S(64), S(34), S(44), S(18)), 서버모드 ? "서버" : "사용자",
                서버모드 ? p.Info : p.Success, 서버모드 ? p.InfoBg : p.SuccessBg);
            TextRenderer.DrawText(g, "새로고침", Theme.UI(8.25f), 새로고침영역, p.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (var pen = new Pen(p.Border)) g.DrawLine(pen, 0, 머리h - 1, Width, 머리h - 1);

            // ---- 행 ----
            var 목록영역 = new Rectangle(0, 머리h, Width, Math.Max(0, Height - 머리h - 상태h));
            // Rows are clipped to the band between the header and the status line, so partly
            // scrolled rows never paint over either.
            Region 이전클립 = g.Clip;
            g.SetClip(목록영역, CombineMode.Intersect);
            if (행들.Count == 0)
                TextRenderer.DrawText(g, "접속한 사용자가 없습니다", Theme.UI(9.5f), 목록영역, p.TextSub,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            int y = 머리h - 스크롤;
            for (int i = 0; i < 행들.Count; i++, y += 행h)
            {
                // Rows lying entirely outside the visible band are skipped, but the loop still
                // advances y for each one.
                if (y + 행h < 머리h || y > 목록영역.Bottom) continue;
                행항목 r = 행들[i];
                var 영역 = new Rectangle(0, y, Width, 행h);
                // Selection takes precedence over the hover highlight.
                if (r.이름 == 선택) using (var b = new SolidBrush(p.RowSelected)) g.FillRectangle(b, 영역);
                else if (i == 호버) using (var b = new SolidBrush(p.RowHover)) g.FillRectangle(b, 영역);

                아바타그리기(g, new Rectangle(S(14), y + S(12), S(36), S(36)), r.이름, r.그룹);
                int x = S(60), 오른쪽 = Width - S(12);
                TextRenderer.DrawText(g, r.이름 + (r.그룹 ? " (" + r.참여자수 + ")" : ""), Theme.UI(10f, true),
                    new Rectangle(x, y + S(10), 오른쪽 - x - S(56), S(20)), p.Text, TextFormatFlags.EndEllipsis);

                미리보기항목 미리;
                미리보기.TryGetValue(r.이름, out 미리);
                // The second line prefers the preview text; without a preview, group rows show
                // their participant count and user rows stay blank.
                string 둘째줄 = 미리 != null ? 미리.텍스트 : (r.그룹 ? "그룹 · " + r.참여자수 + "명" : "");
                TextRenderer.DrawText(g, 둘째줄, Theme.UI(8.5f), new Rectangle(x, y + S(32), 오른쪽 - x - S(36), S(18)),
                    p.TextSub, TextFormatFlags.EndEllipsis);
                if (미리 != null && !string.IsNullOrEmpty(미리.시각))
                    TextRenderer.DrawText(g, 미리.시각, Theme.UI(8f), new Rectangle(오른쪽 - S(56), y + S(10), S(56), S(18)),
                        p.TextDisabled, TextFormatFlags.Right);

                int 개수;
                if (안읽음.TryGetValue(r.이름, out 개수) && 개수 > 0)
                {
                    // Counts above 99 are capped as 99+. The badge widens with its text but is
                    // never narrower than 20, so with its height of 20 and radius of 10 a single
                    // digit renders as a circle.
                    string 글 = 개수 > 99 ? "99+" : 개수.ToString();
                    int w = Math.Max(S(20), TextRenderer.MeasureText(글, Theme.UI(8f, true)).Width + S(8));
                    var 배지 = new Rectangle(오른쪽 - w, y + S(32), w, S(20));
                    using (GraphicsPath 경로 = Theme.RoundRect(배지, S(10)))
                    using (var b = new SolidBrush(p.Error)) g.FillPath(b, 경로);
                    TextRenderer.DrawText(g, 글, Theme.UI(8f, true), 배지, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            g.Clip = 이전클립; 이전클립.Dispose();

            // ---- 상태줄 ----
            int sy = Height - 상태h;
            using (var pen = new Pen(p.Border)) g.DrawLine(pen, 0, sy, Width, sy);
            using (var b = new SolidBrush(연결됨 ? p.Success : p.Error))
                g.FillEllipse(b, S(14), sy + (상태h - S(8)) / 2, S(8), S(8));
            TextRenderer.DrawText(g, 주소 + " · " + 접속문구, Theme.Mono(8.5f), new Rectangle(S(30), sy, Width - S(40), 상태h),
                p.TextSub, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = 행인덱스(e.Location);
            Cursor = i >= 0 || 새로고침영역.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            if (i != 호버) { 호버 = i; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            호버 = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // A click on 새로고침 does not return early, so the row hit test still runs; it finds no
            // row because that button lies inside the header.
            if (새로고침영역.Contains(e.Location)) 새로고침요청?.Invoke();
            int i = 행인덱스(e.Location);
            if (i >= 0) { 선택 = 행들[i].이름; Invalidate(); }
            base.OnMouseClick(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int i = 행인덱스(e.Location);
            if (i >= 0) 열기요청?.Invoke(행들[i].이름, 행들[i].그룹);
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Only the sign of Delta is used, so each wheel event scrolls exactly two rows, e.g.
            // 120 pixels down at scale 1, whatever its magnitude.
            스크롤 = Math.Max(0, Math.Min(최대스크롤(), 스크롤 - Math.Sign(e.Delta) * 행h * 2));
            Invalidate();
            base.OnMouseWheel(e);
        }
    }
}
