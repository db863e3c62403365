/*
 * Searches stored chats and lists the matches in a custom-drawn table. The user enters a term and
 * can narrow the search to one chat partner. ChatStorage supplies the partner list and the search,
 * capped at 500 results. 배치 recomputes the layout on every resize. The nested 결과표 keeps the rows,
 * the term, a scroll offset and a hover index. Its painting, hit testing and wheel scrolling share
 * the 36-pixel header and 48-pixel row sizes. Double-clicking a row raises 대화열기요청 with that row's
 * partner, so the owner can open that conversation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SmartSecurityChat.UI;

namespace SmartSecurityChat
{
    public class SearchForm : ChromeForm
    {
        public event Action<string> 대화열기요청;

        readonly InputBox 입력검색 = new InputBox();
        readonly ComboBox 범위 = new ComboBox();
        readonly FlatButton 버튼조회 = new FlatButton { Kind = ButtonKind.Primary };
        readonly FlatButton 버튼초기화 = new FlatButton { Kind = ButtonKind.Secondary };
        readonly 결과표 표 = new 결과표();

        public SearchForm()
        {
            Text = "대화 검색";
            ClientSize = new Size(720, 520);
            MinimumSize = new Size(600, 400);
            StartPosition = FormStartPosition.CenterParent;

            입력검색.플레이스홀더 = "검색어";

            범위.DropDownStyle = ComboBoxStyle.DropDownList;
            범위.Font = Theme.UI(9.75f);
            범위.Items.Add("전체 대화");
            // The partner list is read once at construction, so partners added later appear only
            // in a new window.
            foreach (string 상대 in ChatStorage.대화상대목록()) 범위.Items.Add(상대);
            범위.SelectedIndex = 0;

            버튼조회.Text = "조회";
            버튼초기화.Text = "초기화";
            버튼조회.Click += (s, e) => 조회();
            // Reset passes an empty list to 설정, which also returns the table's scroll position to
            // the top.
            버튼초기화.Click += (s, e) => { 입력검색.Inner.Text = ""; 범위.SelectedIndex = 0; 표.설정(new List<ChatStorage.검색결과>(), ""); };
            // SuppressKeyPress stops the Enter key from also reaching the text box once the search
            // has run.
            입력검색.Inner.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; 조회(); } };

            // The handler is copied to a local variable before the null check, so it cannot become
            // null between the check and the call.
            표.행열기 += r => { Action<string> cb = 대화열기요청; if (cb != null) cb(r.상대); };

            Controls.Add(입력검색);
            Controls.Add(범위);
            Controls.Add(버튼조회);
            Controls.Add(버튼초기화);
            Controls.Add(표);

            Resize += (s, e) => 배치();
            배치();
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        void 배치()
        {
            int y = 타이틀높이 + 12;
            int w = ClientSize.Width;
            // At width 720 the input spans 16 to 378, the combo 386 to 536, the search button 544
            // to 608 and reset 616 to 696, leaving a 24-pixel right margin. At the 600 minimum
            // width the input is 242 wide.
            입력검색.SetBounds(16, y, w - 16 - 158 - 72 - 88 - 24, 36);
            범위.SetBounds(입력검색.Right + 8, y + 4, 150, 28);
            버튼조회.SetBounds(범위.Right + 8, y, 64, 36);
            버튼초기화.SetBounds(버튼조회.Right + 8, y, 80, 36);
            // The table starts 48 pixels below the toolbar row, and its height leaves a 16-pixel
            // bottom margin.
            표.SetBounds(16, y + 48, w - 32, ClientSize.Height - y - 64);
        }

        void 조회()
        {
            string 검색어 = 입력검색.Inner.Text.Trim();
            if (검색어.Length == 0) { MessageBox.Show(this, "검색어를 입력하세요.", "확인", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Index 0 is the "all chats" entry, so it maps to null. The <= 0 test also covers no
            // selection (-1).
            string 상대 = (범위.SelectedIndex <= 0) ? null : 범위.SelectedItem.ToString();
            List<ChatStorage.검색결과> 결과 = ChatStorage.Search(검색어, 상대, 500);
            표.설정(결과, 검색어);
        }

        class 결과표 : Control
        {
            List<ChatStorage.검색결과> 행들 = new List<ChatStorage.검색결과>();
            string 검색어 = "";
            int 스크롤;
            int 호버 = -1;
            const int 헤더h = 36, 행h = 48;
            public event Action<ChatStorage.검색결과> 행열기;

            public 결과표()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// Null inputs become an empty list and an empty term. The scroll resets to the top,
            /// and the hover index is left unchanged.
            /// </summary>
            public void 설정(List<ChatStorage.검색결과> r, string 검색어값) { 행들 = r ?? new List<ChatStorage.검색결과>(); 검색어 = 검색어값 ?? ""; 스크롤 = 0; Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                ThemePalette p = Theme.C;
                using (SolidBrush bg = new SolidBrush(p.Surface)) g.FillRectangle(bg, ClientRectangle);
                using (Pen bd = new Pen(p.Border)) g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);

                using (SolidBrush hb = new SolidBrush(p.Muted)) g.FillRectangle(hb, 1, 1, Width - 2, 헤더h);
                TextRenderer.DrawText(g, "일시", Theme.UI(9f, true), new Rectangle(12, 0, 150, 헤더h), p.TextSub, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, "상대", Theme.UI(9f, true), new Rectangle(162, 0, 110, 헤더h), p.TextSub, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, "내용", Theme.UI(9f, true), new Rectangle(274, 0, Width - 280, 헤더h), p.TextSub, TextFormatFlags.VerticalCenter);

                if (행들.Count == 0)
                {
                    TextRenderer.DrawText(g, "결과가 없습니다", Theme.UI(11f, true), new Rectangle(0, Height / 2 - 30, Width, 24), p.TextSub, TextFormatFlags.HorizontalCenter);
                    TextRenderer.DrawText(g, "검색어를 바꿔 다시 조회해 보세요", Theme.UI(9f), new Rectangle(0, Height / 2 - 4, Width, 20), p.TextDisabled, TextFormatFlags.HorizontalCenter);
                    return;
                }

                // The +1 skips the header border; rows fully above the header are skipped,
                // rows are clipped below the header, and drawing stops after the first row past the bottom.
                g.SetClip(new Rectangle(1, 헤더h + 1, Width - 2, Height - 헤더h - 2));
                // Row i's top is 헤더h + 1 + i*행h - 스크롤. 행인덱스 inverts the same formula.
                int y = 헤더h + 1 - 스크롤;
                for (int i = 0; i < 행들.Count; i++)
                {
                    if (y + 행h < 헤더h) { y += 행h; continue; }
                    if (y > Height) break;
                    var r = 행들[i];
                    if (i == 호버) { using (SolidBrush hb = new SolidBrush(p.RowHover)) g.FillRectangle(hb, 1, y, Width - 2, 행h); }
                    // Rows with no time show "-".
                    TextRenderer.DrawText(g, r.시간.HasValue ? r.시간.Value.ToString("MM-dd HH:mm") : "-", Theme.Mono(9f), new Rectangle(12, y, 150, 행h), p.TextSub, TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, r.상대, Theme.UI(9.75f), new Rectangle(162, y, 110, 행h), p.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

                    // 검색어 강조
                    내용그리기(g, r.내용, new Rectangle(274, y, Width - 286, 행h));
                    using (Pen bd = new Pen(p.Border)) g.DrawLine(bd, 1, y + 행h, Width - 2, y + 행h);
                    y += 행h;
                }
            }

            void 내용그리기(Graphics g, string 내용, Rectangle r)
            {
                ThemePalette p = Theme.C;
                // Only the first case-insensitive match is highlighted. An empty term means no
                // highlight.
                int idx = (검색어.Length > 0) ? 내용.IndexOf(검색어, StringComparison.OrdinalIgnoreCase) : -1;
                if (idx < 0)
                {
                    TextRenderer.DrawText(g, 내용, Theme.UI(9.75f), r, p.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    return;
                }
                // The middle piece is cut from the content itself, so it keeps the content's
                // casing rather than the term's.
                string 앞 = 내용.Substring(0, idx), 가운데 = 내용.Substring(idx, 검색어.Length), 뒤 = 내용.Substring(idx + 검색어.Length);
                int 좌 = r.X;
                TextFormatFlags 그리기형식 = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                // Each piece is measured with the same NoPadding flag used to draw it, so the
                // pieces sit edge to edge.
                Size 앞크기 = TextRenderer.MeasureText(g, 앞, Theme.UI(9.75f), r.Size, TextFormatFlags.NoPadding);
                if (앞.Length > 0) { TextRenderer.DrawText(g, 앞, Theme.UI(9.75f), new Rectangle(좌, r.Y, r.Width, r.Height), p.Text, 그리기형식); 좌 += 앞크기.Width; }
                Size 가운데크기 = TextRenderer.MeasureText(g, 가운데, Theme.UI(9.75f, true), r.Size, TextFormatFlags.NoPadding);
                // The highlight is drawn only if the whole bold match fits. Otherwise nothing
                // after the prefix is drawn.
                if (좌 + 가운데크기.Width < r.Right)
                {
                    // Dark themes use the warning color at alpha 60. Light themes use WarningBg.
                    // The band is 20 pixels tall and centred vertically.
                    using (SolidBrush hb = new SolidBrush(p.다크 ? Color.FromArgb(60, p.Warning) : p.WarningBg)) g.FillRectangle(hb, 좌, r.Y + r.Height / 2 - 10, 가운데크기.Width, 20);
                    TextRenderer.DrawText(g, 가운데, Theme.UI(9.75f, true), new Rectangle(좌, r.Y, r.Width, r.Height), p.Text, 그리기형식);
                    좌 += 가운데크기.Width;
                    // The remaining text gets only the leftover width and is cut with an ellipsis.
                    if (뒤.Length > 0 && 좌 < r.Right) TextRenderer.DrawText(g, 뒤, Theme.UI(9.75f), new Rectangle(좌, r.Y, r.Right - 좌, r.Height), p.Text, 그리기형식 | TextFormatFlags.EndEllipsis);
                }
            }

            /// <summary>
            /// With 스크롤 0, Y = 100 gives (100 - 36 - 1) / 48 = 1, so row 1, which spans 85 to 133.
            /// Points above the header or past the last row return -1.
            /// </summary>
            int 행인덱스(Point pt) { if (pt.Y < 헤더h) return -1; int i = (pt.Y - 헤더h - 1 + 스크롤) / 행h; return (i < 0 || i >= 행들.Count) ? -1 : i; }
            /// <summary>
            /// The table repaints only when the hovered row changes, not on every mouse move.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e) { int h = 행인덱스(e.Location); if (h != 호버) { 호버 = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); } base.OnMouseMove(e); }
            protected override void OnMouseDoubleClick(MouseEventArgs e) { int i = 행인덱스(e.Location); if (i >= 0) { Action<ChatStorage.검색결과> cb = 행열기; if (cb != null) cb(행들[i]); } base.OnMouseDoubleClick(e); }
            /// <summary>
            /// Each wheel event moves two rows (96 pixels), whatever the size of Delta. The maximum
            /// is the content height minus the visible height. For example, 10 rows in a 300-pixel
            /// control give 480 - 264 = 216.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { int 최대 = Math.Max(0, 행들.Count * 행h - (Height - 헤더h)); 스크롤 = Math.Max(0, Math.Min(최대, 스크롤 - Math.Sign(e.Delta) * 행h * 2)); Invalidate(); base.OnMouseWheel(e); }
        }
    }
}
