/*
 * Provides a memo window with a searchable, custom-drawn list on the left and a title and content
 * editor on the right, backed by a per-user encrypted file. MemoForm keeps every memo in 메모들,
 * loaded once by MemoStore.Load. Each change edits a Memo in place and then rewrites the entire
 * list through MemoStore.Save. The nested 메모목록 control only shows what 목록새로고침 hands it, filtered
 * and sorted by MemoStore.정렬필터, and reports clicks back through its 선택변경 and 즐겨찾기토글 events.
 * Unsaved editor text is committed by 저장체크 before the selection changes, before a new memo is
 * created and when the window closes. NetUtil.내IP is a separate helper that picks a local IPv4
 * address.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using SmartSecurityChat.UI;

namespace SmartSecurityChat
{
    public class MemoForm : ChromeForm
    {
        /// <summary>
        /// Every keystroke in this box rebuilds the list through 목록새로고침, so the filter is reapplied
        /// to the full 메모들 each time.
        /// </summary>
        private readonly InputBox 검색 = new InputBox();
        private readonly FlatButton 버튼새메모 = new FlatButton { Kind = ButtonKind.Primary };
        private readonly 메모목록 목록 = new 메모목록();
        private readonly InputBox 제목입력 = new InputBox();
        private readonly TextBox 내용입력 = new TextBox();
        private readonly DoubleBufferedPanel 편집영역 = new DoubleBufferedPanel();
        private readonly FlatButton 버튼즐겨찾기 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼저장 = new FlatButton { Kind = ButtonKind.Primary };
        private readonly FlatButton 버튼삭제 = new FlatButton { Kind = ButtonKind.Danger };
        /// <summary>
        /// The one in-memory copy of all memos; the list control and the editor hold references
        /// into it, so edits to a Memo here are what Save writes.
        /// </summary>
        private List<Memo> 메모들;
        /// <summary>
        /// Memo bound to the editor, or null when none is selected; most actions return early on
        /// null.
        /// </summary>
        private Memo 선택;

        public MemoForm()
        {
            Text = "메모장";
            this.크기조절가능 = true;
            this.최대화버튼표시 = true;
            ClientSize = new Size(S(820), S(560));
            MinimumSize = new Size(S(620), S(420));
            StartPosition = FormStartPosition.CenterParent;

            // Load returns an empty list instead of throwing when the file is absent or
            // unreadable, so the form always starts with a usable list.
            메모들 = MemoStore.Load();

            // 왼쪽: 검색 + 새메모 + 목록
            검색.플레이스홀더 = "제목·내용 검색";
            검색.Inner.TextChanged += (s, e) => 목록새로고침();
            버튼새메모.Text = "＋ 새 메모";
            버튼새메모.Click += (s, e) => 새메모();
            // 저장체크 must run before 선택 is replaced, because 편집바인딩 overwrites the editor fields with
            // the new memo's text and would discard pending edits to the old one.
            목록.선택변경 += m => { 저장체크(); 선택 = m; 편집바인딩(); };
            목록.즐겨찾기토글 += m =>
            {
                m.즐겨찾기 = !m.즐겨찾기;
                m.수정 = DateTime.Now.ToString("o");
                // A star click saves at once; only the favorite flag and timestamp change, and the
                // editor fields are not read.
                MemoStore.Save(메모들);
                목록새로고침();
            };

            // 오른쪽: 편집
            제목입력.플레이스홀더 = "제목 (비우면 내용 일부가 제목이 됩니다)";
            내용입력.Multiline = true;
            내용입력.ScrollBars = ScrollBars.Vertical;
            내용입력.BorderStyle = BorderStyle.None;
            내용입력.Font = Theme.UI(10.5f, false);
            버튼즐겨찾기.Text = "즐겨찾기";
            버튼즐겨찾기.Click += (s, e) => 즐겨찾기토글();
            버튼저장.Text = "저장";
            버튼저장.Click += (s, e) => 저장();
            버튼삭제.Text = "삭제";
            버튼삭제.Click += (s, e) => 삭제();

            편집영역.Paint += new PaintEventHandler(편집배경);
            편집영역.Controls.Add(제목입력);
            편집영역.Controls.Add(내용입력);
            편집영역.Controls.Add(버튼즐겨찾기);
            편집영역.Controls.Add(버튼저장);
            편집영역.Controls.Add(버튼삭제);
            편집영역.Resize += (s, e) => 편집배치();

            Controls.Add(검색);
            Controls.Add(버튼새메모);
            Controls.Add(목록);
            Controls.Add(편집영역);
            Resize += (s, e) => 배치();
            // 선택 starts as null, so 편집바인딩 hides the editor controls until a memo is picked or
            // created.
            배치();
            목록새로고침();
            편집바인딩();

            KeyPreview = true;
            // Escape commits pending edits and closes; FormClosing then calls 저장체크 again, but the
            // memo already matches the editor, so no second write happens.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { 저장체크(); Close(); } };
            FormClosing += (s, e) => 저장체크();
        }

        private void 배치()
        {
            // The left column is S(280) wide; the search box leaves S(96) for the S(80) new-memo
            // button plus an S(16) gap, and the editor takes the remaining width minus three S(12)
            // margins.
            int t = 타이틀높이, list = S(280);
            검색.SetBounds(S(12), t + S(12), list - S(96), S(32));
            버튼새메모.SetBounds(S(12) + list - S(80), t + S(12), S(80), S(32));
            목록.SetBounds(S(12), t + S(52), list, ClientSize.Height - t - S(64));
            편집영역.SetBounds(S(12) + list + S(12), t + S(12), ClientSize.Width - list - S(36), ClientSize.Height - t - S(24));
        }

        private void 편집배치()
        {
            // The content box runs from S(48) down to S(52) above the bottom, leaving room for the
            // S(36)-high button row set S(40) from the bottom; 버튼즐겨찾기 sits flush left of 버튼저장.
            int w = 편집영역.Width, h = 편집영역.Height;
            제목입력.SetBounds(S(4), S(4), w - S(8), S(36));
            내용입력.SetBounds(S(8), S(48), w - S(16), h - S(48) - S(52));
            버튼삭제.SetBounds(S(4), h - S(40), S(72), S(36));
            버튼즐겨찾기.SetBounds(w - S(4) - S(80) - S(84), h - S(40), S(84), S(36));
            버튼저장.SetBounds(w - S(4) - S(80), h - S(40), S(80), S(36));
        }

        private void 편집배경(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            var c = Theme.C;
            // Colors are read from Theme.C on every paint, and the content box colors are
            // reassigned here, so a theme change shows on the next repaint.
            using (var b = new SolidBrush(c.Surface)) g.FillRectangle(b, 편집영역.ClientRectangle);
            내용입력.BackColor = c.Surface; 내용입력.ForeColor = c.Text;
            제목입력.적용();
            // 내용입력 has no border of its own, so a frame is drawn S(4) outside it on the panel.
            var r = new Rectangle(내용입력.Left - S(4), 내용입력.Top - S(4), 내용입력.Width + S(8), 내용입력.Height + S(8));
            using (var p = new Pen(c.InputBorder)) g.DrawRectangle(p, r);
            // The hint is painted only when nothing is selected, which is also when 편집바인딩 has
            // hidden every editor control.
            if (선택 == null)
                TextRenderer.DrawText(e.Graphics, "왼쪽에서 메모를 선택하거나 [＋ 새 메모] 를 누르세요.",
                    Theme.UI(10f, false), 편집영역.ClientRectangle, c.TextDisabled,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private void 목록새로고침()
        {
            // Passing 선택 keeps the current memo highlighted after the list is filtered or
            // reordered.
            목록.설정(MemoStore.정렬필터(메모들, 검색.Inner.Text), 선택);
        }

        private void 편집바인딩()
        {
            bool 있음 = 선택 != null;
            // All five editor controls are shown or hidden together, depending on whether a memo
            // is selected.
            제목입력.Visible = 내용입력.Visible = 버튼즐겨찾기.Visible = 버튼저장.Visible = 버튼삭제.Visible = 있음;
            if (있음)
            {
                제목입력.Inner.Text = 선택.제목 ?? "";
                내용입력.Text = 선택.내용 ?? "";
                버튼즐겨찾기.Text = 선택.즐겨찾기 ? "즐겨찾기 해제" : "즐겨찾기";
            }
            편집영역.Invalidate();
        }

        private void 새메모()
        {
            저장체크();
            // Id is a GUID in "N" format, which is 32 hex digits with no hyphens; both timestamps
            // use the round-trip "o" format that 수정시각 later parses.
            var m = new Memo { Id = Guid.NewGuid().ToString("N"), 제목 = "", 내용 = "", 즐겨찾기 = false, 생성 = DateTime.Now.ToString("o"), 수정 = DateTime.Now.ToString("o") };
            메모들.Add(m);
            // The empty memo is written to disk at once, so it survives even if the user closes
            // without typing.
            MemoStore.Save(메모들);
            선택 = m;
            목록새로고침();
            편집바인딩();
            제목입력.Inner.Focus();
        }

        private void 저장()
        {
            if (선택 == null) return;
            선택.제목 = 제목입력.Inner.Text;
            선택.내용 = 내용입력.Text;
            선택.수정 = DateTime.Now.ToString("o");
            // The list is refreshed whether or not the write succeeded, so the on-screen order
            // reflects the in-memory edit even on failure.
            bool 저장됨 = MemoStore.Save(메모들);
            목록새로고침();   // 선택 유지됨
            if (!저장됨)
            {
                MessageBox.Show(this, "메모를 저장하지 못했습니다.\n자세한 내용은 오류 로그를 확인하세요.", "메모 저장", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ToastForm.표시("메모 저장", string.IsNullOrWhiteSpace(선택.표시제목()) ? "메모" : 선택.표시제목(), null);
        }

        private void 저장체크()
        {
            if (선택 == null) return;
            // Null fields count as empty text, so a memo with a null title and an empty title box
            // is treated as unchanged and causes no write.
            if ((선택.제목 ?? "") != 제목입력.Inner.Text || (선택.내용 ?? "") != 내용입력.Text)
            {
                선택.제목 = 제목입력.Inner.Text; 선택.내용 = 내용입력.Text; 선택.수정 = DateTime.Now.ToString("o");
                MemoStore.Save(메모들);
            }
        }

        private void 즐겨찾기토글()
        {
            if (선택 == null) return;
            선택.즐겨찾기 = !선택.즐겨찾기;
            선택.수정 = DateTime.Now.ToString("o");
            // The caption is set directly instead of calling 편집바인딩, so title and content typed but
            // not yet saved stay in the editor.
            MemoStore.Save(메모들);
            버튼즐겨찾기.Text = 선택.즐겨찾기 ? "즐겨찾기 해제" : "즐겨찾기";
            목록새로고침();
        }

        private void 삭제()
        {
            if (선택 == null) return;
            // Only an explicit Yes deletes; any other dialog result leaves the memo untouched.
            if (MessageBox.Show(this, "이 메모를 삭제할까요?\n⚠\uFE0F 되돌릴 수 없습니다.", "메모 삭제",
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            // Remove matches by reference, which works because 선택 is the same object that 메모들
            // holds.
            메모들.Remove(선택);
            MemoStore.Save(메모들);
            // Clearing 선택 before the refresh drops the highlight and makes 편집바인딩 hide the editor.
            선택 = null;
            목록새로고침();
            편집바인딩();
        }

        // =====================================================
        //  메모 목록
        // =====================================================
        private class 메모목록 : Control
        {
            /// <summary>
            /// Raised after a row body is clicked; the control updates its own highlight before
            /// raising it.
            /// </summary>
            public event Action<Memo> 선택변경;
            public event Action<Memo> 즐겨찾기토글;
            /// <summary>
            /// Fixed row height in pixels; painting, hit-testing and scrolling all assume every row
            /// is exactly this tall.
            /// </summary>
            private const int 행h = 60;
            /// <summary>
            /// Rebuilt by 설정; each row's rectangles are filled in only during painting, so hit
            /// areas reflect the last paint.
            /// </summary>
            private readonly List<행> 행들 = new List<행>();
            private Memo 선택;
            /// <summary>
            /// Pixel offset of the content scrolled above the top edge, kept between 0 and the
            /// content height minus the control height.
            /// </summary>
            private int 스크롤;
            /// <summary>
            /// Index into 행들 of the row under the mouse, or -1 for none.
            /// </summary>
            private int 호버 = -1;

            private class 행 { public Memo memo; public Rectangle 영역, 별영역; }

            public 메모목록()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            public void 설정(List<Memo> memos, Memo 선택값)
            {
                행들.Clear();
                foreach (var m in memos) 행들.Add(new 행 { memo = m });
                // Example: 5 rows in a 200-pixel control give a maximum of 5*60-200+2 = 102, so an
                // old offset of 240 becomes 102; when all rows fit, the maximum is negative and
                // the offset becomes 0. The extra 2 covers the one-pixel border above and below.
                스크롤 = Math.Max(0, Math.Min(스크롤, 행들.Count * 행h - Height + 2));   // 줄어든 목록이 보이는 범위 위로 밀려나지 않게
                선택 = 선택값;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                var c = Theme.C;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(c.Surface)) g.FillRectangle(b, ClientRectangle);
                using (var p = new Pen(c.Border)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

                if (행들.Count == 0)
                {
                    TextRenderer.DrawText(e.Graphics, "메모가 없습니다", Theme.UI(9.5f, false),
                        new Rectangle(0, Height / 2 - 12, Width, 24), c.TextSub,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }

                // Rows start one pixel down to clear the border and are shifted up by 스크롤.
                int y = 1 - 스크롤;
                for (int i = 0; i < 행들.Count; i++)
                {
                    var r = 행들[i];
                    r.영역 = new Rectangle(1, y, Width - 2, 행h);
                    // Only rows overlapping the visible height are drawn, though every row's 영역 is
                    // still updated.
                    if (y + 행h >= 0 && y <= Height) 행그리기(g, r, i);
                    y += 행h;
                }
            }

            private void 행그리기(Graphics g, 행 r, int i)
            {
                var c = Theme.C;
                // Selection is matched by Id rather than by reference, and the selected color
                // takes priority over the hover color.
                if (선택 != null && r.memo.Id == 선택.Id)
                    using (var b = new SolidBrush(c.RowSelected)) g.FillRectangle(b, r.영역);
                else if (i == 호버)
                    using (var b = new SolidBrush(c.RowHover)) g.FillRectangle(b, r.영역);

                // 별 (즐겨찾기)
                r.별영역 = new Rectangle(10, r.영역.Y + 10, 20, 20);
                // The star's box stored on the row here is what OnMouseClick tests to tell a star
                // click from a row click.
                별그리기(g, r.별영역, r.memo.즐겨찾기);

                // 제목
                int x = 38;
                // Title, snippet and timestamp are stacked at offsets 8, 28 and 44 inside the
                // 60-pixel row; title and snippet are cut with an ellipsis when too wide.
                TextRenderer.DrawText(g, r.memo.표시제목(), Theme.UI(10f, true),
                    new Rectangle(x, r.영역.Y + 8, Width - x - 12, 20), c.Text,
                    TextFormatFlags.EndEllipsis);
                // 스니펫
                TextRenderer.DrawText(g, r.memo.스니펫(), Theme.UI(8.5f, false),
                    new Rectangle(x, r.영역.Y + 28, Width - x - 12, 16), c.TextSub,
                    TextFormatFlags.EndEllipsis);
                // 수정시각
                TextRenderer.DrawText(g, r.memo.수정시각().ToString("yyyy-MM-dd HH:mm"), Theme.Mono(8f),
                    new Rectangle(x, r.영역.Y + 44, Width - x - 12, 14), c.TextDisabled,
                    TextFormatFlags.Default);

                // 구분선
                using (var p = new Pen(c.Border))
                    g.DrawLine(p, 1, r.영역.Bottom - 1, Width - 2, r.영역.Bottom - 1);
            }

            private void 별그리기(Graphics g, Rectangle r, bool 채움)
            {
                var c = Theme.C;
                var pts = new PointF[10];
                // The ten vertices alternate between the outer radius and 0.42 of it, starting
                // straight up and stepping 36 degrees; for the 20-pixel box, R is 10 and the inner
                // radius is 4.2.
                double cx = r.X + r.Width / 2.0, cy = r.Y + r.Height / 2.0;
                double R = r.Width / 2.0, ri = R * 0.42;
                for (int i = 0; i < 10; i++)
                {
                    double a = -Math.PI / 2 + i * Math.PI / 5.0;
                    double d = (i % 2 == 0) ? R : ri;
                    pts[i] = new PointF((float)(cx + d * Math.Cos(a)), (float)(cy + d * Math.Sin(a)));
                }
                // Favorites are filled and outlined in the warning color; others get only an
                // outline in the disabled text color.
                if (채움)
                    using (var b = new SolidBrush(c.Warning)) g.FillPolygon(b, pts);
                using (var p = new Pen(채움 ? c.Warning : c.TextDisabled, 1.4f)) g.DrawPolygon(p, pts);
            }

            private int 행인덱스(Point pt)
            {
                // Example: with 스크롤 at 90, a point at y 40 gives (40-1+90)/60 = 2, the third row.
                // Integer division truncates toward zero, so y 0 with no scroll maps to row 0, not
                // -1.
                int idx = (pt.Y - 1 + 스크롤) / 행h;
                return (idx >= 0 && idx < 행들.Count) ? idx : -1;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int i = 행인덱스(e.Location);
                // Repaints only when the hovered row changes, not on every mouse move.
                if (i != 호버) { 호버 = i; Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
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
                int i = 행인덱스(e.Location);
                if (i < 0) return;
                var r = 행들[i];
                // A click on the star raises 즐겨찾기토글 and returns without changing the selection.
                if (r.별영역.Contains(e.Location))
                {
                    var f = 즐겨찾기토글;
                    if (f != null) f(r.memo);
                    return;
                }
                선택 = r.memo;
                Invalidate();
                var h = 선택변경;
                if (h != null) h(r.memo);
                base.OnMouseClick(e);
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Each wheel notch moves the view two rows, 120 pixels, up for a positive Delta
                // and down for a negative one, clamped to the same range that 설정 uses.
                int 최대 = Math.Max(0, 행들.Count * 행h - Height + 2);
                스크롤 = Math.Max(0, Math.Min(최대, 스크롤 - Math.Sign(e.Delta) * 행h * 2));
                Invalidate();
                base.OnMouseWheel(e);
            }
        }
    }

    // =====================================================
    //  Memo 모델 + MemoStore
    // =====================================================
    public class Memo
    {
        /// <summary>
        /// 새메모 sets it to 32 hex characters; row highlighting compares it.
        /// </summary>
        public string Id { get; set; }
        public string 제목 { get; set; }
        public string 내용 { get; set; }
        public bool 즐겨찾기 { get; set; }
        public string 생성 { get; set; }
        /// <summary>
        /// ISO 8601 round-trip text; 수정시각 parses it for sorting and display.
        /// </summary>
        public string 수정 { get; set; }

        /// <summary>
        /// Example: a blank title with content "first line\r\nsecond" gives "first line  second";
        /// flattened content longer than 40 characters is cut to 40 plus an ellipsis, and a memo
        /// with neither title nor content yields "(빈 메모)".
        /// </summary>
        public string 표시제목()
        {
            if (!string.IsNullOrWhiteSpace(제목)) return 제목.Trim();
            if (!string.IsNullOrWhiteSpace(내용))
            {
                string f = 내용.Replace("\r", " ").Replace("\n", " ").Trim();
                return f.Length <= 40 ? f : f.Substring(0, 40) + "…";
            }
            return "(빈 메모)";
        }

        public string 스니펫()
        {
            // Uses the same flattening as 표시제목 with a 60-character limit and no fallback; null
            // content gives an empty string.
            string f = (내용 ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return f.Length <= 60 ? f : f.Substring(0, 60) + "…";
        }

        public DateTime 수정시각()
        {
            DateTime t;
            // A missing or unparsable timestamp becomes DateTime.MinValue, so the memo sorts after
            // all others in its favorite group and shows as 0001-01-01 00:00.
            return DateTime.TryParse(수정, out t) ? t : DateTime.MinValue;
        }
    }

    /// <summary>
    /// Keeps the whole memo list in one file as JSON, encrypted with Windows DPAPI for the current
    /// user and stored as Base64 text; Load and Save always handle the full list.
    /// </summary>
    public static class MemoStore
    {
        private static string 파일경로
        {
            // The file sits in the application's base directory, shared by every call in this
            // class.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "memos.dat"); }
        }
        public static string 저장경로 { get { return 파일경로; } }

        public static List<Memo> Load()
        {
            try
            {
                if (!File.Exists(파일경로)) return new List<Memo>();
                // Reverses Save's steps in order: Base64 decode, DPAPI unprotect, UTF-8 decode,
                // JSON parse; a failure at any step lands in the catch.
                var raw = File.ReadAllText(파일경로, Encoding.UTF8).Trim();
                var bytes = Convert.FromBase64String(raw);
                var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plain);
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // A JSON null deserializes to null, which is replaced by an empty list.
                return ser.Deserialize<List<Memo>>(json) ?? new List<Memo>();
            }
            catch (Exception ex)
            {
                AppLog.오류("", ex);
                // 풀 수 없는 파일(손상·다른 Windows 계정)은 다음 저장이 덮어쓰지 않게 옆으로 옮겨 둔다
                try { File.Move(파일경로, 파일경로 + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bad"); } catch (Exception ex2) { AppLog.오류("", ex2); }
                // Whether or not the move succeeded, the caller gets an empty list instead of an
                // exception.
                return new List<Memo>();
            }
        }

        public static bool Save(List<Memo> memos)
        {
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var json = ser.Serialize(memos ?? new List<Memo>());
                var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                // The whole file is rewritten on every save; failures are logged and reported
                // through the false return instead of being thrown.
                File.WriteAllText(파일경로, Convert.ToBase64String(enc), Encoding.UTF8);
                return true;
            }
            catch (Exception ex) { AppLog.오류("", ex); return false; }
        }

        // 백업용 — 이 PC 에서만 풀리는 DPAPI 텍스트를 평문 JSON 으로.
        public static string 평문JSON()
        {
            // Goes through Load, so an unreadable file yields "[]" and is also moved aside as Load
            // does.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return ser.Serialize(Load());
        }

        public static void 평문JSON복원(string json)
        {
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Replaces all stored memos with the parsed list; a JSON null saves an empty list,
                // and a parse or write failure is logged and rethrown.
                if (!Save(ser.Deserialize<List<Memo>>(json) ?? new List<Memo>())) throw new IOException("메모 파일을 쓰지 못했습니다.");
            }
            catch (Exception ex) { AppLog.오류("", ex); throw; }   // 복원이 성공으로 끝나지 않게 알린다
        }

        public static List<Memo> 정렬필터(List<Memo> memos, string 검색어)
        {
            IEnumerable<Memo> q = memos;
            if (!string.IsNullOrWhiteSpace(검색어))
            {
                // The term is trimmed and matched ignoring case, by ordinal comparison, anywhere
                // in title or content; a blank term keeps every memo.
                string s = 검색어.Trim();
                q = q.Where(m => (m.제목 ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                              || (m.내용 ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // Favorites come first because true sorts above false when descending, then newest
            // modification time within each group.
            return q.OrderByDescending(m => m.즐겨찾기)
                    .ThenByDescending(m => m.수정시각())
                    .ToList();
        }
    }

    // =====================================================
    //  NetUtil.내IP
    // =====================================================
    public static class NetUtil
    {
        public static string 내IP()
        {
            // wifi takes the first address found on an interface with a usable IPv4 gateway;
            // fallback takes the first qualifying address from any interface.
            string fallback = null, wifi = null;
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    // Only interfaces that are up and neither loopback nor tunnel are considered.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var p = ni.GetIPProperties();
                    bool hasGw = false;
                    // An interface counts as having a gateway when it lists at least one IPv4
                    // gateway other than 0.0.0.0.
                    foreach (var gw in p.GatewayAddresses)
                        if (gw != null && gw.Address != null &&
                            gw.Address.AddressFamily == AddressFamily.InterNetwork &&
                            gw.Address.ToString() != "0.0.0.0") { hasGw = true; break; }
                    foreach (var ua in p.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        // Link-local 169.254.x.x addresses are skipped; non-IPv4 addresses were
                        // skipped just above.
                        if (ip.StartsWith("169.254.")) continue;
                        if (hasGw && wifi == null) wifi = ip;
                        if (fallback == null) fallback = ip;
                    }
                    // Scanning stops at the first interface that filled wifi; until then, fallback
                    // keeps the earliest address seen in enumeration order.
                    if (wifi != null) break;
                }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            return wifi != null ? wifi : (fallback != null ? fallback : "127.0.0.1");
        }
    }
}
