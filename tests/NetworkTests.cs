/*
 * Runs end-to-end tests of NetworkService over loopback. Each 참가자 starts one service in server or
 * client mode on a port chosen per test instance, and queues every event it raises into a 수신함 that
 * the tests wait on. Tests start the server first and use 접속 to hold each client until its name
 * appears in its own user list. App data is cleared before and after every test, and dispose stops
 * every started service, ignoring errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SmartSecurityChat.Tests
{
    /// <summary>NetworkService 하나와, MainForm 이 구독하는 이벤트마다 수신함.</summary>
    class 참가자
    {
        public NetworkService 망;
        public readonly 수신함<List<string>> 목록 = new 수신함<List<string>>();
        public readonly 수신함<ChatMessage> 메시지 = new 수신함<ChatMessage>();
        public readonly 수신함<GroupCreateNotify> 그룹 = new 수신함<GroupCreateNotify>();
        public readonly 수신함<GroupChatMessage> 그룹메시지 = new 수신함<GroupChatMessage>();
        public readonly 수신함<FileTransferProgressEventArgs> 파일 = new 수신함<FileTransferProgressEventArgs>();
        public readonly 수신함<RenameInfo> 이름변경 = new 수신함<RenameInfo>();
        public readonly 수신함<string> 이름거부 = new 수신함<string>();
        public readonly 수신함<AvatarInfo> 아바타 = new 수신함<AvatarInfo>();
        public readonly 수신함<EventArgs> 끊김 = new 수신함<EventArgs>();

        public 참가자(bool 서버모드, string 이름, int 포트, string 비밀번호)
        {
            // The service receives the SHA-256 hex of the password rather than the password
            // itself, so a client with a wrong password presents a different digest.
            망 = new NetworkService(서버모드, "127.0.0.1", 포트, 이름, CryptoUtil.Sha256Hex(비밀번호));
            망.사용자리스트갱신 += 목록.넣기;
            망.메시지수신 += 메시지.넣기;
            망.그룹생성알림 += 그룹.넣기;
            망.그룹메시지수신 += 그룹메시지.넣기;
            망.파일진행 += 파일.넣기;
            망.이름변경수신 += 이름변경.넣기;
            망.이름변경거부 += 이름거부.넣기;
            망.아바타수신 += 아바타.넣기;
            망.연결끊김 += 끊김.넣기;
            // Start runs only after every handler is attached, so early events such as the first
            // user list cannot be missed.
            망.Start();
        }
    }

    public class 네트워크테스트 : IDisposable
    {
        const string 비번 = "pw1234";
        readonly int 포트 = 테스트도구.빈포트();
        readonly List<참가자> 참가자들 = new List<참가자>();

        public 네트워크테스트() { 테스트도구.데이터비우기(); }

        public void Dispose()
        {
            foreach (var p in 참가자들) { try { p.망.Stop(); } catch { } }
            테스트도구.데이터비우기();
        }

        참가자 시작(bool 서버모드, string 이름, string 비밀번호 = 비번)
        {
            var p = new 참가자(서버모드, 이름, 포트, 비밀번호);
            참가자들.Add(p);
            return p;
        }

        // 서버가 받아들여 접속자 목록에 올린 클라이언트
        참가자 접속(string 이름)
        {
            var p = 시작(false, 이름);
            // Seeing its own name in the list confirms the server has accepted this client before
            // the test goes on.
            p.목록.기다림(l => l.Contains(이름));
            return p;
        }

        static ChatMessage 메시지(string 보낸이, string 받는이, string 내용)
        {
            return new ChatMessage { 보낸이 = 보낸이, 받는이 = 받는이, 내용 = 내용, 시간 = DateTime.Now };
        }

        [Fact]
        public void 맞는_비밀번호면_접속자목록을_받고_틀린_비밀번호와_서버_이름은_거부된다()
        {
            var 서버 = 시작(true, "admin");
            var alice = 시작(false, "alice");
            // A client's list includes the server user's name, admin here, alongside the connected
            // clients.
            Assert.Contains("admin", alice.목록.기다림(l => l.Contains("alice")));
            서버.목록.기다림(l => l.Contains("alice"));

            var 틀림 = 시작(false, "carol", "wrong");
            틀림.끊김.기다림();
            Assert.Contains("비밀번호가 올바르지 않습니다", 틀림.망.마지막연결오류);

            // A client may not take the name under which the server user runs.
            var 같은이름 = 시작(false, "admin");
            같은이름.끊김.기다림();
            Assert.Contains("서버 사용자 이름", 같은이름.망.마지막연결오류);

            // 같은 이름으로 다시 들어오면 옛 연결만 끊기고 새 연결은 남는다
            var 다시 = 시작(false, "alice");
            alice.끊김.기다림();
            // The new connection is expected to have seen no disconnect event at all, unlike the
            // old one.
            Assert.True(다시.끊김.없음(e => true));
            서버.망.SendFromServer(메시지("admin", "alice", "새 연결로"));
            다시.메시지.기다림(m => m.내용 == "새 연결로");
        }

        [Fact]
        public void 일대일_대화는_서버를_거쳐_전달되고_서버에_보관된다()
        {
            var 서버 = 시작(true, "admin");
            var alice = 접속("alice");
            var bob = 접속("bob");

            alice.망.Send(메시지("alice", "bob", "안녕 bob"));
            var 받음 = bob.메시지.기다림();
            Assert.Equal("alice", 받음.보낸이);
            Assert.Equal("안녕 bob", 받음.내용);

            alice.망.Send(메시지("alice", "admin", "서버님께"));
            Assert.Equal("alice", 서버.메시지.기다림(m => m.내용 == "서버님께").보낸이);
            서버.망.SendFromServer(메시지("admin", "alice", "답장"));
            Assert.Equal("admin", alice.메시지.기다림(m => m.내용 == "답장").보낸이);

            // The server's archive is named after both participants; its raw text must not contain
            // the message, while ChatStorage.로그평문화 recovers the line.
            string 보관 = Path.Combine(테스트도구.앱폴더, "serverlogs", "1대1_alice__bob.log");
            Assert.Contains("alice: 안녕 bob", ChatStorage.로그평문화(보관));
            Assert.DoesNotContain("안녕 bob", File.ReadAllText(보관));
        }

        [Fact]
        public void 그룹방은_참여자_모두에게_같은_방키로_열리고_메시지는_참여자에게만_간다()
        {
            var 서버 = 시작(true, "admin");
            var alice = 접속("alice");
            var bob = 접속("bob");
            var carol = 접속("carol");

            alice.망.SendGroupCreate(new GroupCreateRequest { 요청자 = "alice", 방이름 = "팀", 참여자 = new List<string> { "bob", "admin" } });
            string 방키 = alice.그룹.기다림().방키;
            Assert.Equal(방키, bob.그룹.기다림().방키);
            Assert.Equal(방키, 서버.그룹.기다림().방키);
            // carol was not listed as a participant, so she must receive neither the room notice
            // nor its messages.
            Assert.True(carol.그룹.없음(g => true));

            alice.망.SendGroupMessage(new GroupChatMessage { 방키 = 방키, 보낸이 = "alice", 내용 = "회의합시다", 시간 = DateTime.Now });
            Assert.Equal("alice", bob.그룹메시지.기다림(m => m.내용 == "회의합시다").보낸이);
            서버.그룹메시지.기다림(m => m.내용 == "회의합시다");
            Assert.True(carol.그룹메시지.없음(m => true));

            서버.망.CreateGroupFromServer(new GroupCreateRequest { 요청자 = "admin", 방이름 = "공지", 참여자 = new List<string> { "carol" } });
            // A room the server creates reaches the listed client with the same room key the
            // server sees.
            Assert.Equal(서버.그룹.기다림(g => g.방이름 == "공지").방키, carol.그룹.기다림().방키);
        }

        [Fact]
        public void 청크_파일전송은_보낸이_폴더에_암호화돼_도착하고_보낸_바이트로_풀린다()
        {
            시작(true, "admin");
            var alice = 접속("alice");
            var bob = 접속("bob");
            // 150000 bytes in 65536-byte chunks make three chunks, the last holding 18928 bytes,
            // so reassembly across chunk boundaries is covered.
            byte[] 데이터 = new byte[150000];
            new Random(7).NextBytes(데이터);
            string 원본 = Path.Combine(Path.GetTempPath(), "전송시험.bin");
            File.WriteAllBytes(원본, 데이터);

            alice.망.SendFileStream("bob", 원본, "전송시험.bin", 65536);
            string 저장 = bob.파일.기다림(e => e.완료).저장경로;
            // A received file lands under chatlogs in a folder named after the sender, and the
            // stored copy is encrypted on disk.
            Assert.StartsWith(Path.Combine(테스트도구.앱폴더, "chatlogs", "alice") + Path.DirectorySeparatorChar, 저장);
            Assert.True(FileCrypto.IsEncrypted(저장));
            Assert.Equal(데이터, FileCrypto.DecryptToBytes(저장));

            alice.망.SendGroupCreate(new GroupCreateRequest { 요청자 = "alice", 방이름 = "자료방", 참여자 = new List<string> { "bob" } });
            string 방키 = bob.그룹.기다림().방키;
            alice.그룹.기다림();
            // An empty recipient combined with a room key addresses the group room, and the first
            // in-progress event already carries that key.
            alice.망.SendFileStreamWithRoomKey("", 원본, "그룹자료.bin", 65536, 방키);
            Assert.Equal(방키, bob.파일.기다림(e => !e.완료 && e.파일명 == "그룹자료.bin").방키);
            Assert.Equal(데이터, FileCrypto.DecryptToBytes(bob.파일.기다림(e => e.완료).저장경로));

            // 보내는 쪽의 취소는 받는 사람에게, 그룹방이면 참여자에게 전달된다
            alice.망.CancelTransfer("취소1", "사용자 취소", "bob");
            bob.파일.기다림(e => e.취소됨 && e.전송ID == "취소1");
            // These cancel IDs belong to no started transfer; the test checks only that a cancel
            // is relayed, once by recipient and once by room key.
            alice.망.CancelTransfer("취소2", "사용자 취소", null, 방키);
            bob.파일.기다림(e => e.취소됨 && e.전송ID == "취소2");
        }

        [Fact]
        public void 이름변경은_모두에게_알려지고_사용중인_이름은_거부된다()
        {
            var 서버 = 시작(true, "admin");
            var alice = 접속("alice");
            var bob = 접속("bob");

            bob.망.RequestRename("alice");
            Assert.Contains("이미 사용 중", bob.이름거부.기다림());

            bob.망.RequestRename("bobby");
            var 변경 = alice.이름변경.기다림();
            Assert.Equal("bob", 변경.구이름);
            Assert.Equal("bobby", 변경.새이름);
            서버.이름변경.기다림(r => r.새이름 == "bobby");
            alice.목록.기다림(l => l.Contains("bobby") && !l.Contains("bob"));
            alice.망.Send(메시지("alice", "bobby", "새 이름으로"));
            bob.메시지.기다림(m => m.내용 == "새 이름으로");

            // RenameSelf returns non-null when it refuses, here because alice is taken, and null
            // when the server user's own rename succeeds.
            Assert.NotNull(서버.망.RenameSelf("alice"));
            Assert.Null(서버.망.RenameSelf("boss"));
            alice.이름변경.기다림(r => r.구이름 == "admin" && r.새이름 == "boss");
        }

        [Fact]
        public void 접속할_때_보낸_프로필사진이_다른_사용자에게_전달된다()
        {
            var 서버 = 시작(true, "admin");
            var bob = 접속("bob");
            byte[] 사진 = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            string 프로필 = Path.Combine(테스트도구.앱폴더, "profile.png");
            // The picture is picked up from profile.png in the app folder when alice connects, so
            // the file is written just before 접속 and deleted right after.
            File.WriteAllBytes(프로필, 사진);
            접속("alice");
            File.Delete(프로필);

            Assert.Equal(사진, bob.아바타.기다림(a => a.이름 == "alice").데이터);
            Assert.Equal(사진, 서버.아바타.기다림(a => a.이름 == "alice").데이터);
        }

        [Fact]
        public void 서버를_멈추면_클라이언트가_종료_사유와_함께_끊긴다()
        {
            var 서버 = 시작(true, "admin");
            var alice = 접속("alice");
            서버.망.Stop();
            alice.끊김.기다림();
            // A client gets the server's shutdown reason as its last connection error instead of a
            // generic disconnect.
            Assert.Equal("서버가 종료되었습니다.", alice.망.마지막연결오류);
        }
    }
}
