/*
 * Shows the conversation logs saved on this PC as a custom-drawn list where rows can be checked
 * and scrolled, and deletes the checked conversations after the user confirms. The form hosts a
 * nested list control. Its buttons call the list's select-all toggle and its query for checked
 * partners. The delete handler passes each checked partner to ChatStorage.Delete and then reloads
 * the list from storage. Partners whose deletion succeeded collect in a public list that the
 * caller can read after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SmartSecurityChat
{
    /// <summary>
    /// 대화 로그 관리.
    /// 저장된 대화 목록 · 선택 삭제 · 용량 표시.
    /// </summary>
    public class LogManagerForm : UI.ChromeForm
    {
        /// <summary>
        /// Only names for which ChatStorage.Delete returned true are added, so failed deletions
        /// never appear here. The list accumulates across every delete action made while the form
        /// is open.
        /// </summary>
        public readonly List<string> 삭제된상대 = new List<string>();

        private readonly 목록뷰 뷰 = new 목록뷰();
        private readonly UI.FlatButton 버튼전체선택 = new UI.FlatButton { Kind = UI.ButtonKind.Secondary };
        private readonly UI.FlatButton 버튼삭제 = new UI.FlatButton { Kind = UI.ButtonKind.Danger };
        private readonly UI.FlatButton 버튼닫기 = new UI.FlatButton { Kind = UI.ButtonKind.Secondary };

        public LogManagerForm()
        {
            Text = "대화 로그 관리";
            크기조절가능 = true; 최대화버튼표시 = false;
            ClientSize = new Size(S(560), S(520));
            MinimumSize = new Size(S(460), S(360));
            StartPosition = FormStartPosition.CenterParent;

            버튼전체선택.Text = "전체 선택"; 버튼전체선택.Click += (s, e) => 뷰.전체선택();
            버튼삭제.Text = "선택 삭제"; 버튼삭제.Click += 삭제클릭;
            버튼닫기.Text = "닫기"; 버튼닫기.Click += (s, e) => Close();

            Controls.Add(뷰); Controls.Add(버튼전체선택); Controls.Add(버튼삭제); Controls.Add(버튼닫기);
            Resize += (s, e) => 배치();
            // ClientSize was set before the Resize handler was attached, so the first layout must
            // be done by an explicit call.
            배치();
            뷰.새로고침();
            // With KeyPreview on, the form sees KeyDown before the focused child does, so Escape
            // closes the dialog from any control.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        private void 배치()
        {
            int y0 = 타이틀높이;
            // The list starts 46 scaled pixels below the title bar, leaving room for the notice
            // text painted at y0 + 14. It ends 60 pixels above the bottom, clearing the button row
            // drawn at Height - 48 with a height of 36.
            뷰.SetBounds(S(16), y0 + S(46), ClientSize.Width - S(32), ClientSize.Height - y0 - S(46) - S(60));
            버튼전체선택.SetBounds(S(16), ClientSize.Height - S(48), S(88), S(36));
            버튼닫기.SetBounds(ClientSize.Width - S(92), ClientSize.Height - S(48), S(76), S(36));
            // The close button spans Width - 92 to Width - 16, so the delete button, ending at
            // Width - 100, sits 8 pixels to its left.
            버튼삭제.SetBounds(ClientSize.Width - S(192), ClientSize.Height - S(48), S(92), S(36));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics; var C = UI.Theme.C;
            int y0 = 타이틀높이;
            TextRenderer.DrawText(g, "이 PC 에 저장된 대화 로그입니다. 선택해 삭제하면 내 PC 에서만 지워집니다(상대방 로그는 유지).",
                UI.Theme.UI(9f), new Rectangle(S(16), y0 + S(14), ClientSize.Width - S(32), S(24)), C.TextSub, TextFormatFlags.WordBreak);
        }

        private void 삭제클릭(object sender, EventArgs e)
        {
            var 선택 = 뷰.선택된상대();
            if (선택.Count == 0) { MessageBox.Show(this, "삭제할 대화를 선택하세요.", "대화 로그 관리", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The confirmation names at most the first 10 partners and adds a suffix when there
            // are more. Any answer other than Yes cancels.
            if (MessageBox.Show(this, "선택한 " + 선택.Count + "개 대화의 로그와 받은 파일을 이 PC 에서 삭제합니다.\n⚠️ 이 작업은 되돌릴 수 없습니다.\n\n" + string.Join(", ", 선택.Take(10)) + (선택.Count > 10 ? " 외" : "") + "\n\n계속할까요?",
                "대화 로그 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            int 개 = 0;
            // Each partner is deleted independently, and only successes are counted, so the
            // reported count can be lower than the selection.
            foreach (var 상대 in 선택) if (ChatStorage.Delete(상대)) { 개++; 삭제된상대.Add(상대); }
            AppLog.정보("대화 로그 삭제", 개 + "개 삭제");
            // Reloading rebuilds every row from storage, which clears all checks and resets
            // scrolling to the top.
            뷰.새로고침();
            MessageBox.Show(this, 개 + "개 대화 로그를 삭제했습니다.", "대화 로그 관리", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ===== 목록 =====
        private class 목록뷰 : Control
        {
            /// <summary>
            /// The row rectangle is recomputed on every paint, and the row-drawing helper reads it.
            /// </summary>
            private class 행 { public ChatStorage.대화요약 요약; public bool 체크; public Rectangle 영역; }
            private readonly List<행> 행들 = new List<행>();
            private const int 행h = 52;
            /// <summary>
            /// The scroll value is the pixel offset of content scrolled upward. The hover value is
            /// the row index under the mouse, or -1 when there is none.
            /// </summary>
            private int 스크롤 = 0, 호버 = -1;

            /// <summary>
            /// Double-buffered user painting keeps the frequent Invalidate calls from flickering.
            /// </summary>
            public 목록뷰() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

            public void 새로고침()
            {
                행들.Clear();
                foreach (var s in ChatStorage.대화요약목록()) 행들.Add(new 행 { 요약 = s });
                스크롤 = 0; Invalidate();
            }
            public void 전체선택()
            {
                // This works as a toggle: if every row is already checked, all are unchecked;
                // otherwise all are checked.
                bool 모두 = 행들.All(r => r.체크);
                foreach (var r in 행들) r.체크 = !모두;
                Invalidate();
            }
            public List<string> 선택된상대()
            {
                return 행들.Where(r => r.체크).Select(r => r.요약.상대).ToList();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; var C = UI.Theme.C;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var cb = new SolidBrush(C.Surface)) g.FillRectangle(cb, ClientRectangle);
                using (var pen = new Pen(C.Border)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

                if (행들.Count == 0)
                {
                    TextRenderer.DrawText(g, "저장된 대화가 없습니다", UI.Theme.UI(10f), new Rectangle(0, Height / 2 - 12, Width, 24), C.TextSub, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }
                // Rows start 1 pixel down, inside the border, and shift up by the scroll offset.
                int y = 1 - 스크롤;
                for (int i = 0; i < 행들.Count; i++)
                {
                    행 r = 행들[i]; r.영역 = new Rectangle(1, y, Width - 2, 행h);
                    // Off-screen rows still get their rectangle but are not drawn.
                    if (y + 행h >= 0 && y <= Height) 행그리기(g, r, i);
                    y += 행h;
                }
            }

            private void 행그리기(Graphics g, 행 r, int i)
            {
                var C = UI.Theme.C;
                // A checked highlight takes precedence over the hover highlight.
                if (r.체크) using (var b = new SolidBrush(C.RowSelected)) g.FillRectangle(b, r.영역);
                else if (i == 호버) using (var b = new SolidBrush(C.RowHover)) g.FillRectangle(b, r.영역);

                // 체크박스
                var ck = new Rectangle(14, r.영역.Y + 18, 16, 16);
                using (GraphicsPath k = UI.Theme.RoundRect(ck, 4))
                {
                    using (var b = new SolidBrush(r.체크 ? C.Primary : C.Surface)) g.FillPath(b, k);
                    using (var p = new Pen(r.체크 ? C.Primary : C.InputBorder)) g.DrawPath(p, k);
                }
                if (r.체크) using (var p = new Pen(Color.White, 1.8f)) { g.DrawLine(p, ck.X + 3, ck.Y + 8, ck.X + 6, ck.Y + 11); g.DrawLine(p, ck.X + 6, ck.Y + 11, ck.X + 13, ck.Y + 4); }

                // 아바타(이니셜)
                var av = new Rectangle(42, r.영역.Y + 10, 32, 32);
                using (var b = new LinearGradientBrush(av, C.Primary, C.Accent, 135f)) g.FillEllipse(b, av);
                // A null or empty partner name shows "?" instead of an initial.
                string ini = string.IsNullOrEmpty(r.요약.상대) ? "?" : r.요약.상대.Substring(0, 1);
                TextRenderer.DrawText(g, ini, UI.Theme.UI(11f, true), av, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                int tx = av.Right + 12;
                // Subtracting 130 leaves room for the timestamp column, which is drawn at Width -
                // 132 with a width of 120.
                TextRenderer.DrawText(g, r.요약.상대, UI.Theme.UI(10.5f, true), new Rectangle(tx, r.영역.Y + 8, Width - tx - 130, 20), C.Text, TextFormatFlags.EndEllipsis);
                string 부가 = "메시지 " + r.요약.줄수 + "줄" + (r.요약.파일수 > 0 ? " · 파일 " + r.요약.파일수 + "개" : "") + " · " + ChatStorage.용량표기(r.요약.총바이트);
                TextRenderer.DrawText(g, 부가, UI.Theme.UI(8.5f), new Rectangle(tx, r.영역.Y + 28, Width - tx - 130, 18), C.TextSub, TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, r.요약.최종수정.ToString("yyyy-MM-dd HH:mm"), UI.Theme.Mono(8.5f), new Rectangle(Width - 132, r.영역.Y, 120, 행h), C.TextDisabled, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

                using (var pen = new Pen(C.Border)) g.DrawLine(pen, 1, r.영역.Bottom - 1, Width - 2, r.영역.Bottom - 1);
            }

            /// <summary>
            /// This inverts the paint layout. For example, with scroll 0 and Y = 60, (60 - 1) / 52
            /// = 1, which is the second row. Positions past the last row give -1.
            /// </summary>
            private int 행인덱스(Point pt) { int i = (pt.Y - 1 + 스크롤) / 행h; return (i < 0 || i >= 행들.Count) ? -1 : i; }
            /// <summary>
            /// Hover state and the cursor change, and the control repaints, only when the mouse
            /// moves onto a different row.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e) { int i = 행인덱스(e.Location); if (i != 호버) { 호버 = i; Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); } base.OnMouseMove(e); }
            protected override void OnMouseLeave(EventArgs e) { 호버 = -1; Invalidate(); base.OnMouseLeave(e); }
            /// <summary>
            /// A click anywhere on a row toggles it, not only a click on the checkbox.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e) { int i = 행인덱스(e.Location); if (i >= 0) { 행들[i].체크 = !행들[i].체크; Invalidate(); } base.OnMouseClick(e); }
            /// <summary>
            /// Each wheel event moves two rows (104 pixels), opposite to the sign of Delta. The
            /// offset is clamped to between 0 and the content height minus the control height plus
            /// 2. For example, 10 rows in a 300-pixel control give a maximum of 520 - 300 + 2 =
            /// 222.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { int 최대 = Math.Max(0, 행들.Count * 행h - Height + 2); 스크롤 = Math.Max(0, Math.Min(최대, 스크롤 - Math.Sign(e.Delta) * 행h * 2)); Invalidate(); base.OnMouseWheel(e); }
        }
    }
}
