/*
 * Tests for encrypted chat logs and memos. Chat logs are covered by append, parse, search, rename,
 * summary and delete, and memos by sort order, filtering and failure handling. All data sits in
 * the shared run folder, which is wiped before and after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SmartSecurityChat.Tests
{
    public class 저장테스트 : IDisposable
    {
        public 저장테스트() { 테스트도구.데이터비우기(); }
        public void Dispose() { 테스트도구.데이터비우기(); }

        [Fact]
        public void 대화로그는_암호화돼_쌓이고_검색_이름변경_삭제된다()
        {
            ChatStorage.SaveLine("bob", "[bob] 안녕하세요");
            ChatStorage.SaveLine("bob", "[나] 반가워요");
            ChatStorage.SaveLine("carol", "[carol] 안녕 캐롤");
            // The per-partner .log file must hold ciphertext only, not the message text.
            Assert.DoesNotContain("안녕하세요", File.ReadAllText(Path.Combine(ChatStorage.저장폴더경로, "bob.log")));

            List<string> 줄들 = ChatStorage.LoadLines("bob");
            Assert.Equal(2, 줄들.Count);
            DateTime? 시각;
            // ParseLine gives back the original text and fills the timestamp that SaveLine stored
            // with it.
            Assert.Equal("[bob] 안녕하세요", ChatStorage.ParseLine(줄들[0], out 시각));
            Assert.NotNull(시각);

            // A null partner searches every log: bob's first line and carol's line both contain
            // 안녕, giving 2.
            Assert.Equal(2, ChatStorage.Search("안녕", null).Count);
            var 한사람 = ChatStorage.Search("안녕", "bob");
            Assert.Equal("bob", Assert.Single(한사람).상대);

            // After Rename, the old name yields an empty list rather than an error, and the new
            // name holds both lines.
            ChatStorage.Rename("bob", "bobby");
            Assert.Empty(ChatStorage.LoadLines("bob"));
            Assert.Equal(2, ChatStorage.LoadLines("bobby").Count);
            var 요약 = ChatStorage.대화요약목록();
            Assert.Equal(new[] { "bobby", "carol" }, 요약.Select(s => s.상대).OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(2, 요약.Single(s => s.상대 == "bobby").줄수);

            // A per-partner folder exists, so Delete must remove it along with the log.
            Directory.CreateDirectory(Path.Combine(ChatStorage.저장폴더경로, "bobby"));
            Assert.True(ChatStorage.Delete("bobby"));
            Assert.Empty(ChatStorage.LoadLines("bobby"));
            Assert.False(Directory.Exists(Path.Combine(ChatStorage.저장폴더경로, "bobby")));
        }

        [Fact]
        public void 메모는_암호화돼_저장되고_즐겨찾기_최신순으로_검색된다()
        {
            // Modification times are stored as round-trip ISO strings, which is what the
            // newest-first ordering reads.
            var 오래된즐겨찾기 = new Memo { Id = "1", 제목 = "장보기", 내용 = "우유", 즐겨찾기 = true, 수정 = new DateTime(2026, 1, 1).ToString("o") };
            var 최신 = new Memo { Id = "2", 제목 = "회의", 내용 = "우유 주문 논의", 수정 = new DateTime(2026, 3, 1).ToString("o") };
            var 예전 = new Memo { Id = "3", 제목 = "우유 가격", 내용 = "", 수정 = new DateTime(2026, 2, 1).ToString("o") };
            MemoStore.Save(new List<Memo> { 예전, 최신, 오래된즐겨찾기 });
            Assert.DoesNotContain("장보기", File.ReadAllText(MemoStore.저장경로));

            List<Memo> 읽음 = MemoStore.Load();
            // Memo 1 comes first as a favourite despite the oldest date, then 2 (March) before 3
            // (February). 우유 matches all three through title or body, while 주문 appears only in
            // memo 2's body.
            Assert.Equal(new[] { "1", "2", "3" }, MemoStore.정렬필터(읽음, "").Select(m => m.Id));
            Assert.Equal(new[] { "1", "2", "3" }, MemoStore.정렬필터(읽음, "우유").Select(m => m.Id));
            Assert.Equal(new[] { "2" }, MemoStore.정렬필터(읽음, "주문").Select(m => m.Id));

            // 풀 수 없는 메모 파일은 빈 목록으로 읽히고, 다음 저장에 덮이지 않고 옆에 남는다
            File.WriteAllText(MemoStore.저장경로, "손상된 내용");
            Assert.Empty(MemoStore.Load());
            Assert.True(MemoStore.Save(new List<Memo> { 최신 }));
            Assert.Equal("손상된 내용", File.ReadAllText(Assert.Single(Directory.GetFiles(테스트도구.앱폴더, "memos.dat.*.bad"))));

            // 쓸 수 없으면 저장은 실패를 알린다
            File.Delete(MemoStore.저장경로);
            // A directory in place of the memo file makes the write fail, and Save reports this by
            // returning false instead of throwing.
            Directory.CreateDirectory(MemoStore.저장경로);
            Assert.False(MemoStore.Save(읽음));
            Directory.Delete(MemoStore.저장경로);
        }
    }
}
