/*
 * Defines the color sets used for drawing. The mode-dependent fields are filled by two factory
 * methods, while the brand and status colors come from field initializers, so both palettes share
 * those values. Each factory call returns a new instance, which Theme.Set installs as Theme.C.
 */
using System.Drawing;

namespace SmartSecurityChat.UI
{
    public class ThemePalette
    {
        /// <summary>
        /// Theme.DrawBadge reads this to choose between outlined and filled badges.
        /// </summary>
        public bool 다크;
        /// <summary>
        /// These fields are public and mutable; a change made through Theme.C lasts until the next
        /// Theme.Set replaces the instance.
        /// </summary>
        public Color Surface, Canvas, Muted, BubbleOther, BubbleOtherBorder, Border,
                     InputBorder, Text, TextSub, TextDisabled, RowHover, RowSelected,
                     SuccessBg, WarningBg, ErrorBg, InfoBg;

        // 모드가 바뀌어도 의미는 변하지 않는 고정색.
        public Color Titlebar = ColorTranslator.FromHtml("#002B49");
        public Color Primary = ColorTranslator.FromHtml("#00558C");
        public Color PrimaryHover = ColorTranslator.FromHtml("#004773");
        /// <summary>
        /// Accent colors Theme.DrawFocusRing and the cursor dot of the toast logo.
        /// </summary>
        public Color Accent = ColorTranslator.FromHtml("#48A9C5");
        public Color Success = ColorTranslator.FromHtml("#10B981");
        public Color Warning = ColorTranslator.FromHtml("#F59E0B");
        public Color Error = ColorTranslator.FromHtml("#EF4444");
        public Color Info = ColorTranslator.FromHtml("#3B82F6");

        /// <summary>
        /// The light palette gives each status background its own pale tint.
        /// </summary>
        public static ThemePalette 라이트()
        {
            return new ThemePalette
            {
                다크 = false,
                Surface = Color.White,
                Canvas = ColorTranslator.FromHtml("#F9FAFB"),
                Muted = ColorTranslator.FromHtml("#F3F4F6"),
                BubbleOther = Color.White,
                BubbleOtherBorder = ColorTranslator.FromHtml("#E5E7EB"),
                Border = ColorTranslator.FromHtml("#E5E7EB"),
                InputBorder = ColorTranslator.FromHtml("#D1D5DB"),
                Text = ColorTranslator.FromHtml("#333333"),
                TextSub = ColorTranslator.FromHtml("#6B7280"),
                TextDisabled = ColorTranslator.FromHtml("#9CA3AF"),
                RowHover = ColorTranslator.FromHtml("#EFF6FF"),
                RowSelected = ColorTranslator.FromHtml("#DBEAFE"),
                SuccessBg = ColorTranslator.FromHtml("#ECFDF5"),
                WarningBg = ColorTranslator.FromHtml("#FFFBEB"),
                ErrorBg = ColorTranslator.FromHtml("#FEF2F2"),
                InfoBg = ColorTranslator.FromHtml("#EFF6FF"),
            };
        }

        /// <summary>
        /// The dark palette keeps the same fixed colors, with darker surfaces and lighter text.
        /// </summary>
        public static ThemePalette 다크테마()
        {
            var p = new ThemePalette
            {
                다크 = true,
                Surface = ColorTranslator.FromHtml("#0F212E"),
                Canvas = ColorTranslator.FromHtml("#0B1620"),
                Muted = ColorTranslator.FromHtml("#17303F"),
                BubbleOther = ColorTranslator.FromHtml("#17303F"),
                BubbleOtherBorder = ColorTranslator.FromHtml("#1F3A4C"),
                Border = ColorTranslator.FromHtml("#1F3A4C"),
                InputBorder = ColorTranslator.FromHtml("#1F3A4C"),
                Text = ColorTranslator.FromHtml("#E5E7EB"),
                TextSub = ColorTranslator.FromHtml("#9CA3AF"),
                TextDisabled = ColorTranslator.FromHtml("#6B7280"),
                RowHover = ColorTranslator.FromHtml("#14293A"),
                RowSelected = ColorTranslator.FromHtml("#1A3A52"),
            };
            // 상태 배경: 의미색은 그대로, 배경은 Surface.
            p.SuccessBg = p.Surface; p.WarningBg = p.Surface;
            // These are assigned after the initializer because an object initializer cannot refer
            // to the object being built, so here they can read p.Surface.
            p.ErrorBg = p.Surface; p.InfoBg = p.Surface;
            // The caller receives a new object, so anything still holding the previous palette
            // keeps its old colors.
            return p;
        }
    }
}
