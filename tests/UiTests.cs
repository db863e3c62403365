/*
 * Drives the custom-drawn WinForms controls by calling their private handlers through reflection,
 * then checks what they draw or which item they select. Painting into a bitmap is used to make the
 * controls lay out items and hit areas before clicks are simulated.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SmartSecurityChat.UI;
using Xunit;

namespace SmartSecurityChat.Tests
{
    /// <summary>직접 그린 목록·캔버스와 대화 기록 복원 — 프로그램이 부르는 비공개 처리기를 그대로 부른다.</summary>
    public class 화면테스트 : IDisposable
    {
        public 화면테스트() { 테스트도구.데이터비우기(); }
        public void Dispose() { 테스트도구.데이터비우기(); }

        static object 호출(object 대상, string 이름, params object[] 인자)
        {
            // GetMethod throws on overloaded names, so each handler name passed here must be
            // unique on its type.
            return 대상.GetType().GetMethod(이름, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(대상, 인자);
        }

        static Bitmap 그림(Control c)
        {
            var b = new Bitmap(c.Width, c.Height);
            // DrawToBitmap runs the control's painting, which is where items get their current
            // positions and click areas.
            c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
            return b;
        }

        static Control 안쪽컨트롤(Type 바깥, string 이름, int 폭, int 높이)
        {
            // The nested control types are private, so the nonPublic flag is needed to reach their
            // constructors.
            var c = (Control)Activator.CreateInstance(바깥.GetNestedType(이름, BindingFlags.NonPublic), true);
            c.Size = new Size(폭, 높이);
            return c;
        }

        static MouseEventArgs 마우스(int x, int y, int 휠 = 0) { return new MouseEventArgs(MouseButtons.Left, 1, x, y, 휠); }

        [Fact]
        public void 태그어_이름의_상대가_보낸_글은_다시_읽어도_그_사람의_텍스트다()
        {
            // An existing file's path is used, so if the line were misread as a file entry it
            // would resolve to a real file.
            string 경로 = typeof(화면테스트).Assembly.Location;   // 있는 파일 — 파일 줄로 읽히면 열 수 있게 된다
            using (var 폼 = new MainForm("admin", "pw", true))
            {
                // Reading Handle forces the form's window to be created before its handlers are
                // invoked.
                var 핸들 = 폼.Handle;
                // The sender is literally named 파일 and the body looks like a saved-file notice.
                // Reading the stored log line back through 라인해석 must still give a text item from
                // that sender.
                호출(폼, "네트워크_메시지수신", null, new ChatMessage { 보낸이 = "파일", 내용 = "보고서 저장: " + 경로 });
                DateTime? 시각;
                var it = (채팅항목)호출(폼, "라인해석", ChatStorage.ParseLine(ChatStorage.LoadLines("파일").Single(), out 시각));
                Assert.Equal(채팅항목종류.텍스트, it.종류);
                Assert.Equal("파일", it.보낸이);
                Assert.Equal("보고서 저장: " + 경로, it.본문);
            }
        }

        [Fact]
        public void 채팅_캔버스는_스크롤한_뒤_지금_보이는_파일을_연다()
        {
            var 캔버스 = new ChatCanvas { Size = new Size(420, 300) };
            var 항목 = Enumerable.Range(0, 12).Select(i => new 채팅항목 { 종류 = 채팅항목종류.파일, 보낸이 = "bob", 파일명 = "자료" + i + ".txt", 파일크기 = 10, 시간 = DateTime.Now }).ToList();
            항목.ForEach(캔버스.Add);
            채팅항목 열림 = null;
            캔버스.항목열기 += it => 열림 = it;

            // Twenty wheel-up notches reach the top, and the first paint lays out the top items.
            // 바닥으로 and a second paint then lay out the bottom, so item 11's click area reflects
            // the final scroll position.
            for (int i = 0; i < 20; i++) 호출(캔버스, "OnMouseWheel", 마우스(10, 10, 120));
            그림(캔버스).Dispose();          // 맨 위의 항목들이 그려진다
            캔버스.바닥으로();
            그림(캔버스).Dispose();          // 맨 아래의 항목들이 그려진다
            Rectangle 마지막 = (Rectangle)typeof(채팅항목).GetField("클릭영역", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(항목[11]);
            호출(캔버스, "OnMouseClick", 마우스(마지막.X + 마지막.Width / 2, 마지막.Y + 마지막.Height / 2));
            Assert.Same(항목[11], 열림);
        }

        [Fact]
        public void 검색_결과를_내려도_머리줄은_그대로다()
        {
            var 표 = 안쪽컨트롤(typeof(SearchForm), "결과표", 600, 300);
            var 결과 = Enumerable.Range(0, 20).Select(i => new ChatStorage.검색결과 { 시간 = DateTime.Now, 상대 = "bob", 내용 = "회의 안건 " + i }).ToList();
            호출(표, "설정", 결과, "회의");
            using (Bitmap 전 = 그림(표))
            {
                // After one notch down, rows 1 to 35 across the width must be pixel-identical,
                // which shows the header band does not scroll with the rows.
                호출(표, "OnMouseWheel", 마우스(10, 100, -120));
                using (Bitmap 후 = 그림(표))
                    for (int y = 1; y < 36; y++)
                        for (int x = 1; x < 599; x++)
                            Assert.Equal(전.GetPixel(x, y), 후.GetPixel(x, y));
            }
        }

        [Fact]
        public void 메모_목록을_내린_뒤_검색으로_줄면_남은_메모가_맨_위에_보인다()
        {
            var 목록 = 안쪽컨트롤(typeof(MemoForm), "메모목록", 280, 300);
            var 메모들 = Enumerable.Range(0, 15).Select(i => new Memo { Id = i.ToString(), 제목 = "메모 " + i }).ToList();
            Memo 선택 = null;
            목록.GetType().GetEvent("선택변경").AddEventHandler(목록, (Action<Memo>)(m => 선택 = m));

            호출(목록, "설정", 메모들, null);
            // The list is scrolled three notches down over 15 memos, then cut to 2. A click at y
            // 30 must select memo 0, which shows the scroll offset was reset to the top.
            for (int i = 0; i < 3; i++) 호출(목록, "OnMouseWheel", 마우스(10, 10, -120));
            호출(목록, "설정", 메모들.Take(2).ToList(), null);
            호출(목록, "OnMouseClick", 마우스(100, 30));
            Assert.Equal("0", 선택.Id);
        }
    }
}
