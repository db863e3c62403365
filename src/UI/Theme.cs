/*
 * Keeps the current palette in C along with the drawing helpers that screens share. Set replaces C
 * and raises 변경됨 so listeners can redraw. Fonts come from one cache keyed by family, size and
 * style, and the families are picked once in the static constructor from what is installed.
 * RoundRect builds the rounded paths used by DrawFocusRing, DrawBadge and ToastForm, and DrawMark
 * scales the logo from a 32-unit grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SmartSecurityChat.UI
{
    /// <summary>화면이 참조하는 단일 진실원. 팔레트는 현재 테마에 따라 바뀌고,
    /// 변경되면 변경됨 이벤트로 화면들에 알린다.</summary>
    public static class Theme
    {
        /// <summary>
        /// Starts on the light palette; only Set replaces it, each time with a fresh instance.
        /// </summary>
        public static ThemePalette C { get; private set; } = ThemePalette.라이트();

        public static event Action 변경됨;

        public static void Set(bool 다크)
        {
            C = 다크 ? ThemePalette.다크테마() : ThemePalette.라이트();
            // A throwing handler is swallowed, but it also stops the handlers after it in the
            // invocation list from running.
            try { 변경됨?.Invoke(); } catch { }
        }

        /// <summary>
        /// Cached fonts are shared and never removed, so callers must not dispose what UI or Mono
        /// return.
        /// </summary>
        static readonly Dictionary<string, Font> 폰트캐시 = new Dictionary<string, Font>();
        static string 본문패밀리, 모노패밀리;

        static Theme()
        {
            본문패밀리 = 설치확인("Pretendard") ? "Pretendard" : "Malgun Gothic";
            모노패밀리 = 설치확인("D2Coding") ? "D2Coding" : "Consolas";
        }

        static bool 설치확인(string 이름)
        {
            try
            {
                using (var 모음 = new InstalledFontCollection())
                    foreach (var f in 모음.Families)
                        if (f.Name == 이름) return true;
            }
            catch { }
            return false;
        }

        public static Font UI(float 크기, bool 굵게 = false)
        {
            return 캐시(본문패밀리, 크기, 굵게 ? FontStyle.Bold : FontStyle.Regular);
        }

        public static Font Mono(float 크기)
        {
            return 캐시(모노패밀리, 크기, FontStyle.Regular);
        }

        static Font 캐시(string 패밀리, float 크기, FontStyle 스타일)
        {
            // Key example: UI(9.75f, true) with Pretendard gives "Pretendard|9.75|1", since Bold
            // is 1.
            var 키 = 패밀리 + "|" + 크기 + "|" + (int)스타일;
            Font f;
            if (폰트캐시.TryGetValue(키, out f)) return f;
            // On failure the Malgun Gothic font is cached under the requested key, so the failure
            // is not retried.
            try { f = new Font(패밀리, 크기, 스타일, GraphicsUnit.Point); }
            catch { f = new Font("Malgun Gothic", 크기, 스타일, GraphicsUnit.Point); }
            폰트캐시[키] = f;
            return f;
        }

        /// <summary>네 모서리 반지름이 같은 둥근 사각 경로.</summary>
        public static GraphicsPath RoundRect(Rectangle r, int 반지름)
        {
            return RoundRect(r, 반지름, 반지름, 반지름, 반지름);
        }

        public static GraphicsPath RoundRect(Rectangle r, int tl, int tr, int br, int bl)
        {
            var p = new GraphicsPath();
            // Width and height lose one pixel so a pen drawn on the path stays inside r; both stay
            // at least 1.
            int w = Math.Max(1, r.Width - 1), h = Math.Max(1, r.Height - 1);
            int x = r.X, y = r.Y;
            // Radii below 1 become 1 so no arc has zero size.
            tl = Math.Max(1, tl); tr = Math.Max(1, tr);
            br = Math.Max(1, br); bl = Math.Max(1, bl);
            // Example: r = (0,0,100,40) with radius 8 gives 16×16 arcs at (0,0), (83,0), (83,23)
            // and (0,23).
            p.AddArc(x, y, tl * 2, tl * 2, 180, 90);
            p.AddArc(x + w - tr * 2, y, tr * 2, tr * 2, 270, 90);
            p.AddArc(x + w - br * 2, y + h - br * 2, br * 2, br * 2, 0, 90);
            p.AddArc(x, y + h - bl * 2, bl * 2, bl * 2, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>96 DPI 기준 논리 px를 실제 DPI의 픽셀로(WinForms this.Size처럼
        /// DPI 자동 변환이 되지 않는 포인트/좌표 계산용).</summary>
        public static int Sx(Control c, int px)
        {
            // Example: px 10 at DeviceDpi 144 gives 15; on any exception the unscaled value is
            // returned.
            try { return (int)Math.Round(px * 장치DPI(c) / 96f); }
            catch { return px; }
        }

        // Mono 에는 DeviceDpi 가 없다: 따로 두어야 MissingMethodException 이 Sx 의 try 안에서 난다.
        static int 장치DPI(Control c) { return c.DeviceDpi; }

        public static void DrawFocusRing(Graphics g, Rectangle r)
        {
            using (var pen = new Pen(C.Accent, 2f))
            using (var p = RoundRect(Rectangle.Inflate(r, 2, 2), 8))
                g.DrawPath(pen, p);
        }

        /// <summary>벡터 로고 마크. (32 기준 좌표)</summary>
        public static void DrawMark(Graphics g, Rectangle r,
            Color 말풍선, Color 줄, Color 커서)
        {
            // s maps the 32-unit grid onto the shorter side, and ox/oy center that square; for r
            // 40×20, s is 0.625, ox is r.X + 10 and oy is r.Y.
            float s = Math.Min(r.Width, r.Height) / 32f;
            float ox = r.X + (r.Width - 32 * s) / 2f, oy = r.Y + (r.Height - 32 * s) / 2f;
            var 모드 = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new GraphicsPath())
            {
                float x = ox + 4 * s, y = oy + 4 * s, w = 24 * s, h = 21 * s;
                float rr = 4 * s;
                p.AddArc(x, y, rr * 2, rr * 2, 180, 90);
                p.AddArc(x + w - rr * 2, y, rr * 2, rr * 2, 270, 90);
                p.AddArc(x + w - rr * 2, y + h - rr * 2, rr * 2, rr * 2, 0, 90);
                // These two lines form the tail between the bottom arcs, in grid units from
                // (17.5,25) down to (11,28) and back up to (11,25).
                p.AddLine(x + 13.5f * s, y + h, ox + 11 * s, oy + 28 * s);
                p.AddLine(ox + 11 * s, oy + 28 * s, x + 7 * s, y + h);
                p.AddArc(x, y + h - rr * 2, rr * 2, rr * 2, 90, 90);
                p.CloseFigure();
                using (var b = new SolidBrush(말풍선)) g.FillPath(b, p);
            }
            // Above 20 px the cursor dot is drawn and the second line is shortened to 7.6 units;
            // otherwise the dot is dropped and the line runs 9.5 units.
            bool 셋줄 = Math.Min(r.Width, r.Height) > 20;
            using (var b = new SolidBrush(줄))
            {
                줄그리기(g, b, ox + 10 * s, oy + 10.4f * s, 12 * s, 2.6f * s);
                줄그리기(g, b, ox + 10 * s, oy + 15.6f * s, (셋줄 ? 7.6f : 9.5f) * s, 2.6f * s);
            }
            if (셋줄)
                using (var b = new SolidBrush(커서))
                    줄그리기(g, b, ox + 19.4f * s, oy + 15.6f * s, 2.6f * s, 2.6f * s);
            g.SmoothingMode = 모드;
        }

        static void 줄그리기(Graphics g, Brush br, float x, float y, float w, float h)
        {
            using (var p = new GraphicsPath())
            {
                // Draws a pill: half circles of diameter h at each end, joined by CloseFigure, so
                // w should be at least h.
                p.AddArc(x, y, h, h, 90, 180);
                p.AddArc(x + w - h, y, h, h, 270, 180);
                p.CloseFigure();
                g.FillPath(br, p);
            }
        }

        public static void DrawBadge(Graphics g, Rectangle r, string 텍스트, Color 상태색, Color 배경)
        {
            using (var p = RoundRect(r, 4))
            {
                // Dark mode outlines the badge in the status color; light mode fills it with 배경
                // instead. The text is always drawn in 상태색.
                if (C.다크)
                    using (var pen = new Pen(상태색, 1f)) g.DrawPath(pen, p);
                else
                    using (var b = new SolidBrush(배경)) g.FillPath(b, p);
            }
            TextRenderer.DrawText(g, 텍스트, UI(8f, true), r, 상태색,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
        }
    }
}
