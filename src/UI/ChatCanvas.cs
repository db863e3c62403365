/*
 * Draws a scrolling chat transcript inside a double-buffered control: text bubbles, image
 * thumbnails, file cards with transfer progress, system notices and date separators, plus a custom
 * scrollbar. Add and 갱신 mark the layout dirty. 레이아웃 then lazily recomputes each item's Y, H, 날짜구분
 * and 헤더표시 before painting, wheel scrolling or jumping to the bottom. OnPaint draws only the items
 * near the viewport and records a 클릭영역 for each drawn image or file bubble. Mouse hit tests use
 * those areas to raise 항목열기 and show the hand cursor. 스크롤 and 총높이 are the shared scroll state,
 * kept clamped to the content height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartSecurityChat.UI
{
    /// <summary>
    /// 대화 캔버스 — 화면에 맞춰 늘어나는 넓은 패널.
    /// 말풍선·파일 카드·시스템 알림·날짜 구분선과 스크롤바를 직접 그린다(더블버퍼).
    /// </summary>
    public class ChatCanvas : Control
    {
        /// <summary>
        /// 패딩좌 (24) does several jobs: the horizontal padding inside a bubble, the right and left
        /// page margins, and also the height of a system notice row.
        /// </summary>
        const int 패딩상 = 20, 패딩좌 = 24, 행간 = 14, 연속간 = 6;
        const int 아바타 = 28, 아바타갭 = 8, 파일카드폭 = 300, 썸네일최대 = 320;

        readonly List<채팅항목> 항목들 = new List<채팅항목>();
        /// <summary>
        /// 스크롤 is the pixel offset of the viewport's top into the content, from 0 to 총높이 minus the
        /// client height. 총높이 is the full content height including top and bottom padding.
        /// </summary>
        int 스크롤, 총높이;
        /// <summary>
        /// When true, the stored Y/H values are stale, and the next 레이아웃 call recomputes every
        /// item.
        /// </summary>
        bool 레이아웃필요 = true;

        public event Action<채팅항목> 항목열기;

        public ChatCanvas()
        {
            // Double buffering with AllPaintingInWmPaint avoids flicker. Selectable together with
            // TabStop lets OnMouseDown take focus, so wheel messages reach this control.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
        }

        /// <summary>아바타 이미지 공급자(닉네임 → Image, 없으면 null).</summary>
        public Func<string, Image> 아바타조회;

        /// <summary>
        /// Checks the bottom position before appending. That way a reader who was following the
        /// latest messages stays pinned to the bottom, while one scrolled up keeps their place and
        /// only gets a repaint.
        /// </summary>
        public void Add(채팅항목 항목)
        {
            bool 바닥에있었나 = 바닥인가();
            항목들.Add(항목);
            레이아웃필요 = true;
            if (바닥에있었나) 바닥으로();
            else Invalidate();
        }

        /// <summary>
        /// Scans from the newest item backwards, so when several items share a 전송ID the most recent
        /// one is returned. Returns null when none match.
        /// </summary>
        public 채팅항목 Find(string 전송ID)
        {
            for (int i = 항목들.Count - 1; i >= 0; i--)
                if (항목들[i].전송ID == 전송ID) return 항목들[i];
            return null;
        }

        public int 항목수 { get { return 항목들.Count; } }

        /// <summary>
        /// Clearing 썸네일시도 lets the next layout try to load the thumbnail again, for example after a
        /// transfer completes. It has no effect once a thumbnail is already cached.
        /// </summary>
        public void 갱신(채팅항목 항목)
        {
            항목.썸네일시도 = false;
            레이아웃필요 = true;
            Invalidate();
        }

        /// <summary>
        /// Layout runs first so that 총높이 includes any newly added items before the bottom offset is
        /// computed.
        /// </summary>
        public void 바닥으로()
        {
            레이아웃();
            스크롤 = Math.Max(0, 총높이 - ClientSize.Height);
            Invalidate();
        }

        /// <summary>
        /// Counts as "at the bottom" within a 40 px tolerance. With an empty canvas the right side
        /// is negative, so this is true.
        /// </summary>
        bool 바닥인가()
        {
            return 스크롤 >= 총높이 - ClientSize.Height - 40;
        }

        /// <summary>
        /// Text wrap width depends on ClientSize.Width, so every height must be recomputed. The
        /// ResizeRedraw style then triggers the repaint that runs 레이아웃.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            레이아웃필요 = true;
            base.OnResize(e);
        }

        /// <summary>
        /// Example: a client width of 1000 gives (952 × 0.66) = 628. A width of 300 gives 166,
        /// which is raised to the 180 floor.
        /// </summary>
        int 말풍선최대폭()
        {
            // 창을 넓히면 폭이 같이 늘어난다(팀즈식) — 최소 180, 본문 영역의 약 66%
            return Math.Max(180, (int)((ClientSize.Width - 48) * 0.66));
        }

        /// <summary>
        /// Walks the items in order, assigning increasing Y values, so OnPaint can stop at the
        /// first item below the viewport. Example: a first text item from someone else, measured 20
        /// px high, starts at 20. It gets +34 for the date line, so Y = 54, and H = 20 + 16 + 18 =
        /// 54 including the name header. The next item then starts at 54 + 54 + 14 = 122.
        /// </summary>
        void 레이아웃()
        {
            if (!레이아웃필요) return;
            레이아웃필요 = false;
            int y = 패딩상;
            채팅항목 이전 = null;
            using (var g = CreateGraphics())
            {
                foreach (var it in 항목들)
                {
                    // 날짜 구분(날짜가 바뀌는 첫 항목 위)
                    it.날짜구분 = 이전 == null || 이전.시간.Date != it.시간.Date;
                    // Reserves 34 px above the item. OnPaint draws the date line inside this gap.
                    if (it.날짜구분) y += 34;
                    // 같은 사람이 이어서 보내면 프로필/이름 숨김(타임라인식 연속 말풍선)
                    it.헤더표시 = !it.내것 && it.종류 != 채팅항목종류.시스템
                               && (이전 == null || it.날짜구분 || 이전.보낸이 != it.보낸이 || 이전.내것 || 이전.종류 == 채팅항목종류.시스템);

                    // h covers only the item itself. The date gap is already in y, and the spacing
                    // after the item is added below.
                    int h;
                    if (it.종류 == 채팅항목종류.시스템)
                    {
                        // System notices are a fixed 24 px row, matching the 24 px pill drawn by
                        // 시스템그리기.
                        h = 패딩좌;
                    }
                    else
                    {
                        int 본문높이 = 0;
                        if (it.종류 == 채팅항목종류.텍스트)
                        {
                            int 최대 = 말풍선최대폭() - 패딩좌;
                            Size sz = TextRenderer.MeasureText(g, string.IsNullOrEmpty(it.본문) ? " " : it.본문,
                                Theme.UI(9.75f), new Size(최대, int.MaxValue),
                                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                            // The body height is the measured text height plus 16 for top and
                            // bottom padding. The paint code adds the same 16 when it builds the
                            // bubble.
                            본문높이 = sz.Height + 16;
                        }
                        else if (it.종류 == 채팅항목종류.이미지)
                        {
                            썸네일확보(it);
                            // Height scales the thumbnail to a 320 px width with a 60 px floor,
                            // plus 2 for the bubble border. Example: 640×480 gives 240 + 2 = 242.
                            // Without a thumbnail, the 64 px card height is used.
                            본문높이 = it.썸네일 != null ? Math.Max(60, (int)(썸네일최대 * (double)it.썸네일.Height / Math.Max(1, it.썸네일.Width))) + 2 : 64;
                        }
                        else
                        {
                            본문높이 = 64; // 파일 카드
                        }
                        // The 18 px matches the offset 상대말풍선 applies to the bubble when the
                        // avatar/name header is shown.
                        h = 본문높이 + (it.헤더표시 ? 18 : 0);
                    }
                    it.Y = y;
                    it.H = h;
                    // Consecutive messages from the same sender on the same side, with no date
                    // break, get the tight 6 px gap. Everything else gets 14 px.
                    y += h + (이전 != null && !it.날짜구분 && 이전.보낸이 == it.보낸이 && 이전.내것 == it.내것 ? 연속간 : 행간);
                    이전 = it;
                }
            }
            총높이 = y + 패딩상;
            // Clamps the scroll offset because content may have shrunk, for example after a resize
            // widened the wrap width.
            스크롤 = Math.Max(0, Math.Min(스크롤, Math.Max(0, 총높이 - ClientSize.Height)));
        }

        /// <summary>이미지는 레이아웃·그리기에서 한 번 읽어 캐시한다(매 틱 디스크 I/O 방지).</summary>
        void 썸네일확보(채팅항목 it)
        {
            // Returns at once when a thumbnail exists or a load was already tried, so failures are
            // not retried on every layout or paint.
            if (it.썸네일 != null || it.썸네일시도) return;
            // Set before the try so that a failure or an early return still counts as an attempt.
            it.썸네일시도 = true;
            try
            {
                if (it.상태 != 파일상태.완료 || string.IsNullOrEmpty(it.파일경로) || !System.IO.File.Exists(it.파일경로)) return;
                Func<string, byte[]> 로더 = 파일로더;
                // Uses the 파일로더 provider when one is set, and otherwise reads the raw file from
                // disk.
                byte[] 바이트 = 로더 != null ? 로더(it.파일경로) : System.IO.File.ReadAllBytes(it.파일경로); // 폴백
                if (바이트 == null) return;
                // The MemoryStream is left open because GDI+ images created from a stream need it
                // for the lifetime of the Image.
                var 스트림 = new System.IO.MemoryStream(바이트);
                it.썸네일 = Image.FromStream(스트림);
            }
            catch (Exception ex) { AppLog.오류("썸네일 로드(" + it.파일명 + ")", ex); }
        }

        /// <summary>파일 바이트 공급자(경로 → byte[]). 없으면 디스크에서 직접 읽는다.</summary>
        public Func<string, byte[]> 파일로더;

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint is where a dirty layout is usually resolved, so positions are current before
            // anything is drawn.
            레이아웃();
            Graphics g = e.Graphics;
            using (var 배경 = new SolidBrush(Theme.C.Canvas))
                g.FillRectangle(배경, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (항목들.Count == 0)
            {
                빈상태(g);
                스크롤바(g);
                return;
            }

            int 가시상단 = 스크롤, 가시하단 = 스크롤 + ClientSize.Height;
            foreach (var it in 항목들) it.클릭영역 = Rectangle.Empty;   // 그리지 않는 항목이 옛 화면 위치로 클릭되지 않게
            foreach (var it in 항목들)
            {
                // A 40 px margin above and below the viewport lets partly visible items be drawn.
                // Break is valid because Y values increase in list order.
                if (it.Y + it.H < 가시상단 - 40) continue;
                if (it.Y > 가시하단 + 40) break;

                int top = it.Y - 스크롤;
                // top - 34 + 6 places the date label 6 px into the 34 px gap reserved by the
                // layout.
                if (it.날짜구분) 날짜선(g, top - 34 + 6, it.시간);

                if (it.종류 == 채팅항목종류.시스템)
                    시스템그리기(g, it, top);
                else if (it.내것)
                    내말풍선(g, it, top);
                else
                    상대말풍선(g, it, top);
            }
            스크롤바(g);
        }

        void 빈상태(Graphics g)
        {
            ThemePalette p = Theme.C;
            int y = ClientSize.Height / 2 - 40;
            // 패딩상 (20) serves here as half the 40 px mark size, centring the mark horizontally and
            // placing it 20 px above y.
            var 중앙원 = new Rectangle(ClientSize.Width / 2 - 패딩상, y - 패딩상, 40, 40);
            Theme.DrawMark(g, 중앙원, Color.FromArgb(90, p.Primary), p.Canvas, Color.FromArgb(90, p.Accent));
            TextRenderer.DrawText(g, "대화를 시작해 보세요", Theme.UI(12f, true),
                new Rectangle(0, y + 28, ClientSize.Width, 30), p.Text, TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, "메시지는 이 PC 에 암호화되어 저장됩니다.", Theme.UI(9.75f),
                new Rectangle(0, y + 56, ClientSize.Width, 패딩좌), p.TextSub, TextFormatFlags.HorizontalCenter);
        }

        void 날짜선(Graphics g, int y, DateTime 시간)
        {
            ThemePalette p = Theme.C;
            string 글 = 시간.ToString("yyyy년 M월 d일");
            Size sz = TextRenderer.MeasureText(글, Theme.UI(8.25f));
            int 중앙 = ClientSize.Width / 2;
            using (var 선 = new Pen(p.Border))
            {
                // Two 40 px rules, each kept 8 px clear of the centred date text, on both sides.
                g.DrawLine(선, 중앙 - sz.Width / 2 - 48, y + 8, 중앙 - sz.Width / 2 - 8, y + 8);
                g.DrawLine(선, 중앙 + sz.Width / 2 + 8, y + 8, 중앙 + sz.Width / 2 + 48, y + 8);
            }
            TextRenderer.DrawText(g, 글, Theme.UI(8.25f), new Point(중앙 - sz.Width / 2, y), p.TextDisabled);
        }

        void 시스템그리기(Graphics g, 채팅항목 it, int y)
        {
            ThemePalette p = Theme.C;
            // An empty 시스템색 falls back to the palette's Info color.
            Color 색 = it.시스템색.IsEmpty ? p.Info : it.시스템색;
            Size sz = TextRenderer.MeasureText(it.본문, Theme.UI(8.25f));
            var r = new Rectangle(ClientSize.Width / 2 - sz.Width / 2 - 10, y, sz.Width + 20, 24);
            using (GraphicsPath 경로 = Theme.RoundRect(r, 4))
            {
                // In dark mode the pill is outlined at alpha 120. In light mode it is filled at
                // alpha 18, so the coloured text stays readable.
                if (p.다크) using (var 선 = new Pen(Color.FromArgb(120, 색))) g.DrawPath(선, 경로);
                else using (var 채움 = new SolidBrush(Color.FromArgb(18, 색))) g.FillPath(채움, 경로);
            }
            TextRenderer.DrawText(g, it.본문, Theme.UI(8.25f), r, 색,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        void 내말풍선(Graphics g, 채팅항목 it, int y)
        {
            ThemePalette p = Theme.C;
            Size 내용 = 내용크기(g, it);
            int 폭 = 내용.Width + 패딩좌;
            // Own bubbles are right-aligned, with a 24 px right margin.
            int x = ClientSize.Width - 패딩좌 - 폭;
            // Text bubbles add 16 for the top/bottom text inset. Image and file bubbles add 2,
            // matching the heights used in 레이아웃.
            var 말풍선 = new Rectangle(x, y, 폭, 내용.Height + (it.종류 == 채팅항목종류.텍스트 ? 16 : 2));

            using (GraphicsPath 경로 = Theme.RoundRect(말풍선, 8, 8, 2, 8))
            {
                if (it.종류 == 채팅항목종류.이미지 && it.썸네일 != null)
                {
                    // The current clip is saved and restored so the thumbnail is cropped to the
                    // rounded bubble shape without affecting later drawing.
                    Region 기존 = g.Clip; g.SetClip(경로);
                    g.DrawImage(it.썸네일, 이미지사각형(말풍선, it));
                    g.Clip = 기존; 기존.Dispose();
                }
                else
                {
                    using (var 채움 = new SolidBrush(p.Primary)) g.FillPath(채움, 경로);
                    내용그리기(g, it, 말풍선, Color.White, true);
                }
            }
            // Only image and file bubbles can be clicked. Text clears its area so it never raises
            // an open event. OnPaint clears every area first, so items not painted this time
            // cannot be hit.
            it.클릭영역 = it.종류 == 채팅항목종류.텍스트 ? Rectangle.Empty : 말풍선;

            // 시간은 말풍선 바깥 왼쪽 아래에 배치
            string 시각 = it.시간.ToString("HH:mm");
            // The time sits outside the bubble, 6 px to its left and aligned near its bottom edge.
            Size tsz = TextRenderer.MeasureText(시각, Theme.Mono(8.25f));
            TextRenderer.DrawText(g, 시각, Theme.Mono(8.25f),
                new Point(말풍선.Left - tsz.Width - 6, 말풍선.Bottom - tsz.Height - 2), p.TextDisabled);
        }

        void 상대말풍선(Graphics g, 채팅항목 it, int y)
        {
            ThemePalette p = Theme.C;
            int x0 = 패딩좌;

            // 프로필 사진/아바타 + 닉네임(연속 메시지에서는 생략) — 팀즈식
            if (it.헤더표시)
            {
                var 아바타원 = new Rectangle(x0, y, 아바타, 아바타);
                Image 사진 = null;
                // Any exception from the avatar provider is ignored, and the gradient circle with
                // an initial is drawn instead.
                try { if (아바타조회 != null) 사진 = 아바타조회(it.보낸이); } catch { }

                if (사진 != null)
                {
                    using (var 원 = new GraphicsPath())
                    {
                        원.AddEllipse(아바타원);
                        Region 기존 = g.Clip; g.SetClip(원);
                        g.DrawImage(사진, 아바타원);
                        g.Clip = 기존; 기존.Dispose();
                    }
                }
                else
                {
                    using (var 채움 = new LinearGradientBrush(아바타원, p.Primary, p.Accent, 135f))
                        g.FillEllipse(채움, 아바타원);
                    // The initial is the first character of the sender name, or "?" for an empty
                    // name.
                    string 이니셜 = string.IsNullOrEmpty(it.보낸이) ? "?" : it.보낸이.Substring(0, 1);
                    TextRenderer.DrawText(g, 이니셜, Theme.UI(9.75f, true), 아바타원, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                TextRenderer.DrawText(g, it.보낸이, Theme.UI(8.25f, true),
                    new Point(x0 + 아바타 + 아바타갭, y), p.TextSub);
            }
            // Bubbles line up with the name text whether or not the avatar is shown, so
            // continuation bubbles stay aligned under the first one.
            int 본문x = x0 + 아바타 + 아바타갭;
            // Shifts the bubble below the 18 px name line reserved by the layout.
            int 말풍선y = y + (it.헤더표시 ? 18 : 0);
            Size 내용 = 내용크기(g, it);
            var 말풍선 = new Rectangle(본문x, 말풍선y, 내용.Width + 패딩좌, 내용.Height + (it.종류 == 채팅항목종류.텍스트 ? 16 : 2));

            using (GraphicsPath 경로 = Theme.RoundRect(말풍선, 8, 8, 8, 2))
            {
                if (it.종류 == 채팅항목종류.이미지 && it.썸네일 != null)
                {
                    Region 기존 = g.Clip; g.SetClip(경로);
                    g.DrawImage(it.썸네일, 이미지사각형(말풍선, it));
                    g.Clip = 기존; 기존.Dispose();
                    using (var 테두리 = new Pen(p.BubbleOtherBorder)) g.DrawPath(테두리, 경로);
                }
                else
                {
                    using (var 채움 = new SolidBrush(p.BubbleOther)) g.FillPath(채움, 경로);
                    using (var 테두리 = new Pen(p.BubbleOtherBorder)) g.DrawPath(테두리, 경로);
                    내용그리기(g, it, 말풍선, p.Text, false);
                }
            }
            it.클릭영역 = it.종류 == 채팅항목종류.텍스트 ? Rectangle.Empty : 말풍선;
            string 시각 = it.시간.ToString("HH:mm");
            // For others' bubbles, the time goes 6 px to the right of the bubble, 16 px above its
            // bottom.
            TextRenderer.DrawText(g, 시각, Theme.Mono(8.25f),
                new Point(말풍선.Right + 6, 말풍선.Bottom - 16), p.TextDisabled);
        }

        /// <summary>
        /// Returns the content size minus the 24 px horizontal padding, which callers add back to
        /// form the bubble width.
        /// </summary>
        Size 내용크기(Graphics g, 채팅항목 it)
        {
            switch (it.종류)
            {
                case 채팅항목종류.텍스트:
                {
                    // Uses the same font, limit and flags as 레이아웃, so the painted height matches
                    // the reserved height.
                    int 최대 = 말풍선최대폭() - 패딩좌;
                    Size sz = TextRenderer.MeasureText(g, string.IsNullOrEmpty(it.본문) ? " " : it.본문,
                        Theme.UI(9.75f), new Size(최대, int.MaxValue),
                        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    // 폭은 실제 줄 폭을 쓰되 최대치를 넘지 않는다
                    return new Size(Math.Min(sz.Width + 2, 최대), sz.Height);
                }
                case 채팅항목종류.이미지:
                    if (it.썸네일 != null)
                    {
                        int 폭 = Math.Min(썸네일최대, it.썸네일.Width);
                        int 높이 = Math.Max(60, (int)(폭 * (double)it.썸네일.Height / Math.Max(1, it.썸네일.Width)));
                        // Example: an 800×600 thumbnail gives 폭 320 and 높이 240. It returns
                        // 296×240, which becomes a 320×242 bubble.
                        return new Size(폭 - 패딩좌, 높이);
                    }
                    // 276 + 24 = 300 (파일카드폭) and 62 + 2 = 64, matching the card height reserved in
                    // 레이아웃.
                    return new Size(276, 62); // 미리보기를 못 불러왔을 때의 대체 박스
                default:
                    return new Size(276, 62);
            }
        }

        /// <summary>
        /// The image is stretched to the whole bubble rectangle and then clipped by the rounded
        /// path.
        /// </summary>
        Rectangle 이미지사각형(Rectangle 말풍선, 채팅항목 it)
        {
            return new Rectangle(말풍선.X, 말풍선.Y,
                말풍선.Width, 말풍선.Height);
        }

        void 내용그리기(Graphics g, 채팅항목 it, Rectangle 말풍선, Color 글자, bool 내것)
        {
            ThemePalette p = Theme.C;
            // The inset is 12 px on the left and 8 px on top, with 24 px total width and 16 px
            // total height removed. These match the padding added when the bubble was sized.
            var 안 = new Rectangle(말풍선.X + 12, 말풍선.Y + 8, 말풍선.Width - 패딩좌, 말풍선.Height - 16);
            if (it.종류 == 채팅항목종류.텍스트)
            {
                TextRenderer.DrawText(g, it.본문, Theme.UI(9.75f), 안, 글자,
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                return;
            }

            // 파일 카드
            Color 보조 = 내것 ? Color.FromArgb(200, 255, 255, 255) : p.TextSub;
            var 아이콘 = new Rectangle(안.X, 안.Y + 4, 36, 36);
            using (GraphicsPath 경로 = Theme.RoundRect(아이콘, 6))
            using (var 바탕 = new SolidBrush(내것 ? Color.FromArgb(50, 255, 255, 255) : p.Muted))
                g.FillPath(바탕, 경로);
            using (var 펜 = new Pen(내것 ? Color.White : p.TextSub, 1.4f))
            {
                g.DrawRectangle(펜, 아이콘.X + 11, 아이콘.Y + 8, 14, 20);
                g.DrawLine(펜, 아이콘.X + 14, 아이콘.Y + 14, 아이콘.X + 22, 아이콘.Y + 14);
                g.DrawLine(펜, 아이콘.X + 14, 아이콘.Y + 19, 아이콘.X + 22, 아이콘.Y + 19);
                g.DrawLine(펜, 아이콘.X + 14, 아이콘.Y + 24, 아이콘.X + 19, 아이콘.Y + 24);
            }
            int 글x = 아이콘.Right + 10;
            TextRenderer.DrawText(g, it.파일명, Theme.UI(9.75f, true),
                new Rectangle(글x, 안.Y + 2, 안.Right - 글x, 20),
                글자, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            string 상태글; Color 상태색;
            switch (it.상태)
            {
                case 파일상태.전송중: 상태글 = "전송 중"; 상태색 = 내것 ? Color.White : p.Warning; break;
                case 파일상태.실패: 상태글 = "전송 실패"; 상태색 = 내것 ? Color.White : p.Error; break;
                case 파일상태.취소됨: 상태글 = "취소됨"; 상태색 = 내것 ? Color.White : p.TextSub; break;
                // Any state not listed, including 완료, shows the encrypted-storage label.
                default: 상태글 = "암호화 저장"; 상태색 = 내것 ? Color.White : p.Success; break;
            }
            // The size prefix is omitted when 파일크기 is 0 or negative.
            string 세부 = (it.파일크기 > 0 ? 용량표기(it.파일크기) + " · " : "") + 상태글;
            TextRenderer.DrawText(g, 세부, Theme.UI(8.25f),
                new Rectangle(글x, 안.Y + 24, 안.Right - 글x, 16),
                it.상태 == 파일상태.완료 ? 보조 : 상태색,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            if (it.상태 == 파일상태.전송중)
            {
                var 막대 = new Rectangle(글x, 안.Bottom - 6, 안.Right - 글x - 4, 4);
                using (GraphicsPath 경로 = Theme.RoundRect(막대, 2))
                using (var 바탕 = new SolidBrush(내것 ? Color.FromArgb(70, 255, 255, 255) : p.Muted))
                    g.FillPath(바탕, 경로);
                // 진행 is clamped to 0..1. Example: 0.5 on a 200 px bar fills 100 px. Fills of 2 px
                // or less are skipped, as they are too small for a rounded rectangle.
                int 채움폭 = (int)(막대.Width * Math.Max(0, Math.Min(1, it.진행)));
                if (채움폭 > 2)
                    using (GraphicsPath 경로 = Theme.RoundRect(new Rectangle(막대.X, 막대.Y, 채움폭, 4), 2))
                    using (var 채움 = new SolidBrush(내것 ? Color.White : p.Primary))
                        g.FillPath(채움, 경로);
            }
        }

        /// <summary>
        /// Examples: 512 gives "512B". 1536 gives "1KB" because of integer division. 2,621,440
        /// gives "2.5MB".
        /// </summary>
        public static string 용량표기(long b)
        {
            if (b >= 1024 * 1024) return (b / 1048576.0).ToString("0.0") + "MB";
            if (b >= 1024) return (b / 1024).ToString("#,0") + "KB";
            return b + "B";
        }

        void 스크롤바(Graphics g)
        {
            if (총높이 <= ClientSize.Height) return;
            ThemePalette p = Theme.C;
            int 전체 = ClientSize.Height;
            // The thumb height is proportional to the visible fraction, with a minimum of 32.
            // Example: client 400 and content 1600 give 100. With 스크롤 at 600, 썸y = 600 / 1200 ×
            // 300 = 150.
            int 썸높이 = Math.Max(32, (int)((double)전체 / 총높이 * 전체));
            int 썸y = (int)((double)스크롤 / Math.Max(1, 총높이 - 전체) * (전체 - 썸높이));
            using (var 채움 = new SolidBrush(Color.FromArgb(p.다크 ? 60 : 255, p.InputBorder)))
            using (GraphicsPath 경로 = Theme.RoundRect(new Rectangle(ClientSize.Width - 8, 썸y, 6, 썸높이), 3))
                g.FillPath(채움, 경로);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            레이아웃();
            // Moves a fixed 120 px per wheel event in the direction of Delta, regardless of its
            // size, clamped to 0..max offset.
            스크롤 = Math.Max(0, Math.Min(Math.Max(0, 총높이 - ClientSize.Height), 스크롤 - Math.Sign(e.Delta) * 120));
            Invalidate();
            base.OnMouseWheel(e);
        }

        bool 썸드래그;
        int 썸드래그기준;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            // Dragging starts anywhere in the rightmost 12 px strip while the content overflows,
            // not only on the thumb itself.
            if (총높이 > ClientSize.Height && e.X >= ClientSize.Width - 12)
            {
                썸드래그 = true;
                썸드래그기준 = e.Y;
            }
            base.OnMouseDown(e);
        }

        채팅항목 호버항목;
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (썸드래그)
            {
                int 전체 = ClientSize.Height;
                // Mouse movement is scaled by content height over client height. Example: 10 px of
                // travel with client 400 and content 1600 scrolls 40 px.
                double 델타 = (e.Y - 썸드래그기준) / (double)전체 * 총높이;
                썸드래그기준 = e.Y;
                스크롤 = Math.Max(0, Math.Min(Math.Max(0, 총높이 - 전체), 스크롤 + (int)델타));
                Invalidate();
                return;
            }
            채팅항목 it = 히트(e.Location);
            // The cursor is changed only when the hovered item changes, not on every move.
            if (!ReferenceEquals(it, 호버항목))
            {
                호버항목 = it;
                Cursor = it != null ? Cursors.Hand : Cursors.Default;
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            썸드래그 = false;
            base.OnMouseUp(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            채팅항목 it = 히트(e.Location);
            // Only items with a non-empty 클릭영역 can be returned, so only painted image and file
            // bubbles raise 항목열기.
            if (it != null && 항목열기 != null) 항목열기(it);
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Returns the first item in list order whose last painted click area contains the point,
        /// or null.
        /// </summary>
        채팅항목 히트(Point pt)
        {
            foreach (var it in 항목들)
                if (it.클릭영역 != Rectangle.Empty && it.클릭영역.Contains(pt)) return it;
            return null;
        }
    }
}
