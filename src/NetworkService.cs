/*
 * Runs a chat protocol over TCP in one of two roles chosen at construction: a server that accepts
 * clients and relays their traffic, or a client that logs in to such a server. Every packet is a
 * JSON object whose "종류" field selects its handling; SendPacket frames it with a 4-byte big-endian
 * length and ReadMessage reads it back. On the server, ServerAcceptLoop hands each socket to
 * ServerClientWorker, which requires a login first and then dispatches packets by type. Packets
 * addressed to the server's own display name go to HandlePacketLocally, the same dispatcher the
 * client receive thread uses, so both roles raise the same events. Sessions, groups, avatars and
 * incoming file state each have their own lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SmartSecurityChat
{
    public class NetworkService
    {
        /// <summary>
        /// Per-connection server session holding the login name, the socket, and a reader and
        /// writer over its one stream. 전송락 serializes writes from different worker threads so two
        /// packets never interleave on the stream. 전송오류로깅됨 lets SendToClient log only the first
        /// send failure of a session.
        /// </summary>
        private class ClientState
        {
            public string 이름;
            public TcpClient 소켓;
            public BinaryReader 리더;
            public BinaryWriter 라이터;
            public readonly object 전송락 = new object();
            public bool 전송오류로깅됨;
            public ClientState(string n, TcpClient c, BinaryReader r, BinaryWriter w) { 이름 = n; 소켓 = c; 리더 = r; 라이터 = w; }
            /// <summary>
            /// Closes the socket, then disposes the reader and the writer. Each step has its own
            /// try, so a failure in one still runs the others, and a second call only hits
            /// swallowed exceptions.
            /// </summary>
            public void 종료()
            {
                try { 소켓.Close(); } catch { }
                try { 리더.Dispose(); } catch { }
                try { 라이터.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Events are mostly raised on network threads (the client receive thread or a server
        /// worker), not the caller's thread. Every raise is wrapped in try/catch, so a throwing
        /// handler does not end a receive loop.
        /// </summary>
        public event EventHandler<ChatMessage> 메시지수신;
        public event EventHandler<FileMessage> 파일수신;
        public event EventHandler<List<string>> 사용자리스트갱신;
        public event EventHandler 연결끊김;
        public event EventHandler<FileTransferProgressEventArgs> 파일진행;

        public event EventHandler<GroupCreateNotify> 그룹생성알림;
        public event EventHandler<GroupChatMessage> 그룹메시지수신;
        public event EventHandler<AvatarInfo> 아바타수신;
        public event EventHandler<RenameInfo> 이름변경수신;
        public event EventHandler<string> 이름변경거부;

        /// <summary>
        /// Picks the role. Most public send methods check it and return silently when called in the
        /// other role.
        /// </summary>
        private bool 서버모드;
        private string 서버IP;
        private int 포트;
        /// <summary>
        /// Name of the server's own user as clients see it. It never has an entry in 사용자세션, but
        /// BroadcastUserList adds it to every list, and packets addressed to it are handled locally
        /// instead of routed.
        /// </summary>
        private string 서버표시이름;
        private string 사용자이름;
        private TcpListener 서버리스너;
        private Thread 서버수락스레드;
        private readonly object 동기화개체 = new object();
        /// <summary>
        /// Server sessions keyed by login name and guarded by 동기화개체. There is at most one per name,
        /// because a new login with an existing name replaces the old session.
        /// </summary>
        private readonly Dictionary<string, ClientState> 사용자세션 = new Dictionary<string, ClientState>();
        private TcpClient 클라;
        private Thread 클라수신스레드;
        /// <summary>
        /// Serializes client-side writes. Each send wraps the same NetworkStream in a new
        /// BinaryWriter, so without this lock two threads could interleave frames.
        /// </summary>
        private readonly object 클라전송락 = new object();
        /// <summary>
        /// Volatile so that loops on other threads see the value Stop sets.
        /// </summary>
        private volatile bool 중지요청;
        /// <summary>
        /// Lifted to int.MaxValue so large base64 file packets serialize. The size limit on
        /// received frames is ReadMessage's 8 MiB cap.
        /// </summary>
        private JavaScriptSerializer 직렬화기 = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Incoming file transfers keyed by 전송ID and locked on the dictionary itself. An entry is
        /// created on file_begin and removed on file_end or file_cancel.
        /// </summary>
        private readonly Dictionary<string, FileAssembleState> 수신상태 = new Dictionary<string, FileAssembleState>();
        /// <summary>
        /// When true, the server logs each relayed chat, group message and file_begin through
        /// ChatStorage.
        /// </summary>
        public volatile bool 서버전체대화저장 = true;
        public const string 프로필파일 = "profile.png";
        /// <summary>
        /// Own avatar bytes. They are loaded only from a profile.png of at most 64 KiB; otherwise
        /// the value stays null and login sends "" as the avatar.
        /// </summary>
        private byte[] 내아바타;
        /// <summary>
        /// Server-side map from user name to avatar bytes, guarded by 아바타락. Its entries are sent to
        /// each newly logged-in client.
        /// </summary>
        private readonly Dictionary<string, byte[]> 아바타저장 = new Dictionary<string, byte[]>();
        private readonly object 아바타락 = new object();
        /// <summary>
        /// Groups keyed by a GUID room key, guarded by 그룹락. Renames rewrite participant lists in
        /// place, so readers copy a list under 그룹락 before enumerating it.
        /// </summary>
        private readonly Dictionary<string, GroupInfo> 그룹목록 = new Dictionary<string, GroupInfo>();
        private readonly object 그룹락 = new object();
        /// <summary>
        /// Compared as a plain string with the "인증" value of a login packet. An empty value
        /// disables the check.
        /// </summary>
        private readonly string 접속비밀번호해시;

        /// <summary>
        /// A null hash becomes "", which means the server accepts any login without a password. The
        /// display name starts out equal to the user name.
        /// </summary>
        public NetworkService(bool 서버모드값, string 서버IP값, int 포트값, string 사용자이름값, string 접속비밀번호해시값)
        {
            서버모드 = 서버모드값;
            서버IP = 서버IP값;
            포트 = 포트값;
            사용자이름 = 사용자이름값;
            서버표시이름 = 사용자이름값;
            접속비밀번호해시 = 접속비밀번호해시값 ?? "";
            try
            {
                // The avatar is read from the application base directory. A file over 65,536 bytes
                // is ignored, and a read error is only logged.
                string pp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, 프로필파일);
                if (File.Exists(pp))
                {
                    byte[] raw = File.ReadAllBytes(pp);
                    if (raw.Length <= 64 * 1024) 내아바타 = raw;
                }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            // In server mode the server's own avatar is stored under its display name, so
            // connecting clients receive it like any other user's avatar.
            if (서버모드 && 내아바타 != null) { lock (아바타락) { 아바타저장[서버표시이름] = 내아바타; } }
        }

        /// <summary>
        /// Resets 중지요청 so a stopped instance can start again. A server bind failure propagates to
        /// the caller. A client connect failure is caught and recorded in 마지막연결오류.
        /// </summary>
        public void Start()
        {
            중지요청 = false;
            if (서버모드) StartServer(); else StartClient();
        }

        public void Stop()
        {
            // The flag is set before the sockets close, so loops woken by the resulting exceptions
            // see it and exit without logging. Each Join waits at most 300 ms; the threads are
            // background threads either way.
            중지요청 = true;
            if (클라 != null) { try { 클라.Close(); } catch { } 클라 = null; }
            if (클라수신스레드 != null) { try { 클라수신스레드.Join(300); } catch { } 클라수신스레드 = null; }

            if (서버리스너 != null)
            {
                // server_stop goes out before the listener stops, so clients can show why they
                // were disconnected. Stopping the listener makes the blocked AcceptTcpClient
                // throw.
                try { BroadcastServerStop(); 서버리스너.Stop(); } catch { }
                서버리스너 = null;
            }
            if (서버수락스레드 != null) { try { 서버수락스레드.Join(300); } catch { } 서버수락스레드 = null; }
            // Sessions are closed last. Their workers then fail on read, and each finally block
            // finds no matching session to remove.
            lock (동기화개체)
            {
                foreach (var kv in 사용자세션) { try { kv.Value.종료(); } catch { } }
                사용자세션.Clear();
            }
        }

        private void StartServer()
        {
            IPAddress ip = IPAddress.Any;
            try { if (!string.IsNullOrWhiteSpace(서버IP) && 서버IP != "0.0.0.0") ip = IPAddress.Parse(서버IP); } catch { }
            서버리스너 = new TcpListener(new IPEndPoint(ip, 포트));
            서버리스너.Start();
            서버수락스레드 = new Thread(ServerAcceptLoop);
            서버수락스레드.IsBackground = true;
            서버수락스레드.Start();
        }

        private void ServerAcceptLoop()
        {
            // Each accepted socket runs on a thread-pool thread, so a slow client does not delay
            // the next accept. After Stop the accept throws, the flag check breaks the loop
            // quietly, and any other error is logged before the loop continues.
            while (!중지요청)
            {
                try
                {
                    TcpClient soc = 서버리스너.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(ServerClientWorker, soc);
                }
                catch (Exception ex)
                {
                    if (중지요청) break;
                    AppLog.오류("", ex);
                }
            }
        }

        /// <summary>
        /// Handles one connection from login to close: handshake, registration, avatar exchange,
        /// then a dispatch loop until disconnect. The local 이름 follows accepted renames, so the
        /// finally block removes the session under the current name.
        /// </summary>
        private void ServerClientWorker(object stateObj)
        {
            TcpClient soc = (TcpClient)stateObj;
            BinaryReader r = null; BinaryWriter w = null; string 이름 = "";
            try
            {
                NetworkStream stm = soc.GetStream();
                r = new BinaryReader(stm, Encoding.UTF8);
                w = new BinaryWriter(stm, Encoding.UTF8);
                // The first frame must be a login packet. Anything else, including an unreadable
                // frame (null), throws before a session is registered.
                var f = ReadMessage(r);
                if (f == null || GetString(f, "종류") != "login") throw new IOException("login first");
                이름 = GetString(f, "이름");
                if (string.IsNullOrWhiteSpace(이름)) throw new IOException("no name");
                // A rejected login gets a best-effort login_reject and a closed socket. The
                // finally block still runs, but it removes nothing, because it only removes a
                // session whose socket is this one.
                if (이름 == 서버표시이름)
                {
                    AppLog.오류("로그인 거부", "이름 충돌: '" + 이름 + "' (서버 사용자와 동일)");
                    try { SendPacket(w, new { 종류 = "login_reject", 사유 = "'" + 이름 + "' 은(는) 서버 사용자 이름입니다. 다른 이름으로 접속하세요." }); } catch { }
                    try { soc.Close(); } catch { }
                    return;
                }
                // 접속 비밀번호 검증 (서버가 비밀번호를 설정한 경우에만 강제)
                string 인증 = GetString(f, "인증");
                // The check is skipped only when the server has no password hash. Otherwise the
                // supplied 인증 must match exactly, and a missing value is "", which fails.
                if (!string.IsNullOrEmpty(접속비밀번호해시) && 인증 != 접속비밀번호해시)
                {
                    AppLog.오류("로그인 거부", "비밀번호 불일치: '" + 이름 + "'" + (string.IsNullOrEmpty(인증) ? " (인증 미포함 — 구버전 가능)" : ""));
                    try { SendPacket(w, new { 종류 = "login_reject", 사유 = "접속 비밀번호가 올바르지 않습니다. 서버에 설정된 비밀번호를 입력하세요." + (string.IsNullOrEmpty(인증) ? " (구버전 클라이언트는 최신 버전으로 업데이트 필요)" : "") }); } catch { }
                    try { soc.Close(); } catch { }
                    return;
                }
                var state = new ClientState(이름, soc, r, w);

                // On a duplicate name, the old session is closed and replaced. The old worker's
                // read then fails, and its finally block sees a different socket under the name
                // and leaves the new session alone.
                lock (동기화개체)
                {
                    if (사용자세션.ContainsKey(이름))
                    {
                        AppLog.정보("세션 교체", "동일 이름 재접속: '" + 이름 + "' — 기존 세션 종료");
                        try { 사용자세션[이름].종료(); } catch { }
                        사용자세션.Remove(이름);
                    }
                    사용자세션[이름] = state;
                }
                // Sent after registration, so the newcomer's own list already contains its name.
                BroadcastUserList();

                try
                {
                    // The avatar text is capped at 90 * 1024 = 92,160 base64 characters, which
                    // decode to at most 69,120 bytes. Invalid base64 leaves mine null, so no
                    // avatar is stored or forwarded.
                    string 아바타b64 = GetString(f, "아바타");
                    byte[] mine = null;
                    if (!string.IsNullOrEmpty(아바타b64) && 아바타b64.Length <= 90 * 1024)
                    { try { mine = Convert.FromBase64String(아바타b64); } catch { } }
                    List<KeyValuePair<string, byte[]>> all;
                    // The store and the snapshot happen under 아바타락, and the sends happen after the
                    // lock is released, so a slow socket does not block other threads.
                    lock (아바타락)
                    {
                        if (mine != null) 아바타저장[이름] = mine;
                        all = new List<KeyValuePair<string, byte[]>>(아바타저장);
                    }
                    // The newcomer receives every stored avatar except its own, including the
                    // server user's avatar.
                    foreach (var kv in all)
                    {
                        if (kv.Key == 이름) continue;
                        SendToClient(state, new { 종류 = "avatar", 이름 = kv.Key, 데이터 = Convert.ToBase64String(kv.Value) });
                    }
                    // Only a freshly supplied avatar is pushed to the other sessions. The original
                    // base64 text is forwarded unchanged, and 아바타수신 fires so the server's own user
                    // sees it too.
                    if (mine != null)
                    {
                        List<ClientState> others = new List<ClientState>();
                        lock (동기화개체)
                        {
                            foreach (var kv in 사용자세션) { if (kv.Key != 이름) others.Add(kv.Value); }
                        }
                        foreach (var cs in others)
                        {
                            SendToClient(cs, new { 종류 = "avatar", 이름 = 이름, 데이터 = 아바타b64 });
                        }
                        try { 아바타수신?.Invoke(this, new AvatarInfo { 이름 = 이름, 데이터 = mine }); } catch { }
                    }
                }
                catch (Exception ex) { AppLog.오류("아바타 교환(" + 이름 + ")", ex); }

                // The loop ends on Stop, on a dropped socket, or when ReadMessage returns null
                // (end of stream, bad length or bad JSON). Packet types not listed here are
                // ignored.
                while (!중지요청 && soc.Connected)
                {
                    var msg = ReadMessage(r);
                    if (msg == null) break;
                    string t = GetString(msg, "종류");
                    // The requester is always the session's name, whatever the packet says. A
                    // blank room name skips the packet, and the requester is added to the
                    // participants if missing.
                    if (t == "group_create")
                    {
                        try
                        {
                            string 방이름 = GetString(msg, "방이름");
                            List<string> 참여 = GetStringList(msg, "참여자");
                            string 요청자 = 이름;
                            if (string.IsNullOrWhiteSpace(방이름)) continue;
                            if (참여 == null) 참여 = new List<string>();
                            if (!string.IsNullOrWhiteSpace(요청자) && !참여.Contains(요청자)) 참여.Add(요청자);
                            // Format "N" gives 32 hex digits without dashes. The key is unique per
                            // group even when room names repeat.
                            string 방키 = Guid.NewGuid().ToString("N");
                            var g = new GroupInfo { 방키 = 방키, 방이름 = 방이름, 참여자 = 참여 };
                            lock (그룹락) { 그룹목록[방키] = g; }
                            // No name is excluded, so the requester also receives group_created. A
                            // server user among the participants gets it through
                            // HandlePacketLocally.
                            var pkt = new Dictionary<string, object> { { "종류", "group_created" }, { "방키", g.방키 }, { "방이름", g.방이름 }, { "참여자", g.참여자.ToArray() } };
                            BroadcastToMembers(g.참여자, pkt, null);
                        }
                        catch { }
                    }
                    else if (t == "group_message")
                    {
                        try
                        {
                            // 보낸이 is overwritten with the session's name. A message to an unknown
                            // room, or from a non-member, is dropped without a reply. The
                            // broadcast excludes the sender.
                            string 방키 = GetString(msg, "방키");
                            string 보낸 = 이름;
                            msg["보낸이"] = 보낸;
                            string 내용 = GetString(msg, "내용");
                            GroupInfo g = null;
                            bool 참여중 = false;
                            lock (그룹락)
                            {
                                그룹목록.TryGetValue(방키, out g);
                                참여중 = g != null && g.참여자 != null && g.참여자.Contains(보낸);
                            }
                            if (g == null || !참여중) continue;
                            if (서버전체대화저장) ChatStorage.서버보관그룹(g.방이름, 보낸, 내용);
                            BroadcastToMembers(g.참여자, msg, 보낸);
                        }
                        catch { }
                    }
                    else if (t == "file" || t == "file_begin" || t == "file_chunk" || t == "file_end" || t == "file_cancel")
                    {
                        // A 방키 naming an existing group fans the packet out to the other members,
                        // but only if the sender is a member. A 방키 naming no group falls through
                        // to one-to-one delivery by 받는이.
                        msg["보낸이"] = 이름;
                        string 방키 = GetString(msg, "방키");
                        if (!string.IsNullOrWhiteSpace(방키))
                        {
                            GroupInfo g = null;
                            bool 참여중 = false;
                            lock (그룹락)
                            {
                                그룹목록.TryGetValue(방키, out g);
                                참여중 = g != null && g.참여자 != null && g.참여자.Contains(이름);
                            }
                            if (g != null)
                            {
                                if (!참여중) continue;
                                if (t == "file_begin" && 서버전체대화저장) ChatStorage.서버보관그룹(g.방이름, GetString(msg, "보낸이"), "[파일] " + GetString(msg, "파일명"));
                                BroadcastToMembers(g.참여자, msg, GetString(msg, "보낸이"));
                                continue;
                            }
                        }
                        string 받는이 = GetString(msg, "받는이");
                        // Only file_begin is logged, as a "[파일]" line with the file name. Chunks,
                        // ends and cancels are relayed without logging.
                        if (t == "file_begin" && 서버전체대화저장) ChatStorage.서버보관1대1(GetString(msg, "보낸이"), 받는이, GetString(msg, "보낸이"), "[파일] " + GetString(msg, "파일명"));
                        // A packet addressed to the server user is assembled locally. Any other
                        // recipient is routed, and RouteToUser silently drops recipients who are
                        // offline.
                        if (받는이 == 서버표시이름) { HandlePacketLocally(msg); }
                        else { RouteToUser(받는이, msg); }
                    }
                    else if (t == "chat")
                    {
                        // The recipient comes from the packet and the sender from the session. The
                        // log call records (from, to, author, text) for the conversation between
                        // the two.
                        string to = GetString(msg, "받는이");
                        string from = 이름;
                        msg["보낸이"] = from;
                        if (서버전체대화저장) ChatStorage.서버보관1대1(from, to, from, GetString(msg, "내용"));
                        if (to == 서버표시이름) { HandlePacketLocally(msg); }
                        else { RouteToUser(to, msg); }
                    }
                    else if (t == "userlist_req")
                    {
                        // Answers a request by broadcasting to every session, not only the
                        // requester.
                        BroadcastUserList();
                    }
                    else if (t == "rename")
                    {
                        // A rejection goes only to the requester. On acceptance, the maps are
                        // rewritten before the local 이름 changes, so the finally block later finds
                        // the session under the new key.
                        string 신 = (GetString(msg, "새이름") ?? "").Trim();
                        string 검증 = 이름검증(신);
                        if (검증 != null)
                        {
                            ClientState self = GetSession(이름);
                            if (self != null) SendToClient(self, new { 종류 = "rename_reject", 사유 = 검증 });
                        }
                        else
                        {
                            string 구 = 이름;
                            이름치환(구, 신);
                            이름 = 신;
                            AppLog.정보("이름 변경", "'" + 구 + "' → '" + 신 + "'");
                            전체통지이름변경(구, 신);
                        }
                    }
                }
            }
            catch (Exception ex) { if (!중지요청) AppLog.오류("서버 세션(" + (string.IsNullOrEmpty(이름) ? "미인증" : 이름) + ")", ex); }
            finally
            {
                // A session is removed only if the one under the current name still owns this
                // socket. A replacement login with the same name is kept.
                if (!string.IsNullOrEmpty(이름))
                {
                    lock (동기화개체)
                    {
                        // 같은 이름으로 다시 들어와 세션이 바뀌었으면 새 세션은 두고 이 연결만 닫는다
                        if (사용자세션.ContainsKey(이름) && 사용자세션[이름].소켓 == soc) { try { 사용자세션[이름].종료(); } catch { } 사용자세션.Remove(이름); }
                    }
                    // Runs even for connections that never registered, so lists are refreshed
                    // after every disconnect.
                    BroadcastUserList();
                }
                try { soc.Close(); } catch { }
            }
        }

        /// <summary>
        /// Takes a snapshot under the lock and sends outside it. For example, sessions {a, b} and
        /// server user "srv" give the list [a, b, srv]; the order follows dictionary enumeration,
        /// with the server name last. The same list also feeds the local event.
        /// </summary>
        private void BroadcastUserList()
        {
            List<string> names = new List<string>();
            List<ClientState> states = new List<ClientState>();
            lock (동기화개체)
            {
                foreach (var kv in 사용자세션) { names.Add(kv.Key); states.Add(kv.Value); }
            }
            if (!string.IsNullOrWhiteSpace(서버표시이름) && !names.Contains(서버표시이름)) names.Add(서버표시이름);
            foreach (var st in states) { SendToClient(st, new { 종류 = "userlist", 목록 = names }); }
            try { 사용자리스트갱신?.Invoke(this, names); } catch { }
        }

        private void BroadcastServerStop()
        {
            // Best-effort: a failed send is logged only once per session by SendToClient.
            List<ClientState> states = new List<ClientState>();
            lock (동기화개체) { foreach (var kv in 사용자세션) { states.Add(kv.Value); } }
            foreach (var st in states) { SendToClient(st, new { 종류 = "server_stop" }); }
        }

        /// <summary>
        /// Returns null when the name is acceptable, otherwise a user-facing reason for
        /// rename_reject. Renaming to one's own current name is rejected as already in use, because
        /// that session exists.
        /// </summary>
        private string 이름검증(string 신이름)
        {
            if (string.IsNullOrWhiteSpace(신이름)) return "이름을 입력하세요.";
            if (신이름 == 서버표시이름) return "'" + 신이름 + "' 은(는) 서버 사용자 이름입니다.";
            lock (동기화개체) { if (사용자세션.ContainsKey(신이름)) return "'" + 신이름 + "' 은(는) 이미 사용 중인 이름입니다."; }
            return null;
        }

        /// <summary>
        /// Moves the session entry, replaces the first matching entry in each group's participant
        /// list, and moves the stored avatar. Each map is updated under its own lock, one after
        /// another.
        /// </summary>
        private void 이름치환(string 구, string 신)
        {
            lock (동기화개체)
            {
                ClientState st;
                if (사용자세션.TryGetValue(구, out st))
                {
                    사용자세션.Remove(구);
                    st.이름 = 신;
                    사용자세션[신] = st;
                }
            }
            lock (그룹락)
            {
                foreach (var kv in 그룹목록)
                {
                    var 참 = kv.Value.참여자;
                    if (참 == null) continue;
                    int idx = 참.IndexOf(구);
                    if (idx >= 0) 참[idx] = 신;
                }
            }
            lock (아바타락)
            {
                byte[] b;
                if (아바타저장.TryGetValue(구, out b)) { 아바타저장.Remove(구); 아바타저장[신] = b; }
            }
        }

        private void 전체통지이름변경(string 구, string 신)
        {
            // Sent to every session, including the renamed client. That client's
            // HandlePacketLocally sees its old name in 구이름 and adopts the new one. The local event
            // and a fresh user list follow.
            var pkt = new { 종류 = "renamed", 구이름 = 구, 새이름 = 신 };
            List<ClientState> states = new List<ClientState>();
            lock (동기화개체) { foreach (var kv in 사용자세션) states.Add(kv.Value); }
            foreach (var st in states) SendToClient(st, pkt);
            try { 이름변경수신?.Invoke(this, new RenameInfo { 구이름 = 구, 새이름 = 신 }); } catch { }
            BroadcastUserList();
        }

        /// <summary>
        /// Client-only, and fire-and-forget. The local name changes only when a renamed packet
        /// comes back; a refusal arrives as rename_reject.
        /// </summary>
        public void RequestRename(string 새이름)
        {
            if (서버모드) return;
            TcpClient c = 클라;
            if (c == null || !c.Connected) return;
            try
            {
                BinaryWriter w = new BinaryWriter(c.GetStream(), Encoding.UTF8);
                lock (클라전송락) { SendPacket(w, new { 종류 = "rename", 새이름 = 새이름 }); }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        /// <summary>
        /// Renames the server's own user. It returns null on success or a reason string, mirroring
        /// 이름검증 except that it does not compare against the current name. There is no session entry
        /// to move; only the avatar key and group lists are rewritten before the broadcast.
        /// </summary>
        public string RenameSelf(string 새이름)
        {
            if (!서버모드) return "서버 모드가 아닙니다.";
            새이름 = (새이름 ?? "").Trim();
            if (string.IsNullOrWhiteSpace(새이름)) return "이름을 입력하세요.";
            lock (동기화개체) { if (사용자세션.ContainsKey(새이름)) return "'" + 새이름 + "' 은(는) 이미 사용 중인 이름입니다."; }
            string old = 서버표시이름;
            사용자이름 = 새이름;
            서버표시이름 = 새이름;
            lock (아바타락) { byte[] b; if (아바타저장.TryGetValue(old, out b)) { 아바타저장.Remove(old); 아바타저장[새이름] = b; } }
            lock (그룹락)
            {
                foreach (var kv in 그룹목록)
                {
                    var 참 = kv.Value.참여자;
                    if (참 == null) continue;
                    int idx = 참.IndexOf(old); if (idx >= 0) 참[idx] = 새이름;
                }
            }
            AppLog.정보("이름 변경(서버)", "'" + old + "' → '" + 새이름 + "'");
            전체통지이름변경(old, 새이름);
            return null;
        }

        private ClientState GetSession(string 이름)
        {
            // Returns null for an unknown name.
            lock (동기화개체) { ClientState st; if (사용자세션.TryGetValue(이름, out st)) return st; return null; }
        }
        private void RouteToUser(string 이름, object 패킷)
        {
            // Blank or offline recipients are dropped silently, and no error goes back to the
            // sender.
            if (string.IsNullOrWhiteSpace(이름)) return;
            ClientState st = GetSession(이름);
            if (st != null) { SendToClient(st, 패킷); }
        }

        private void SendToClient(ClientState st, object 패킷)
        {
            // Failures are swallowed, so one broken client cannot break a broadcast loop. The
            // session is not removed here; its own worker does that when its read fails.
            try { lock (st.전송락) { SendPacket(st.라이터, 패킷); } }
            catch (Exception ex) { if (!st.전송오류로깅됨) { st.전송오류로깅됨 = true; AppLog.오류("클라이언트 전송(" + st.이름 + ")", ex); } }
        }

        /// <summary>
        /// Delivers a packet to each listed member, skipping blank names and 제외이름. The server user
        /// is handled in-process; everyone else is routed to their session. A Dictionary packet
        /// binds to this overload.
        /// </summary>
        private void BroadcastToMembers(List<string> 멤버들, Dictionary<string, object> 패킷, string 제외이름 = null)
        {
            if (멤버들 == null) return;
            List<string> 명단; lock (그룹락) { 명단 = new List<string>(멤버들); }   // 이름 변경이 참여자 목록을 바꾸는 중에 열거하지 않는다
            foreach (string m in 명단)
            {
                if (string.IsNullOrWhiteSpace(m)) continue;
                if (제외이름 != null && m == 제외이름) continue;
                if (m == 서버표시이름) { try { HandlePacketLocally(패킷); } catch { } continue; }
                RouteToUser(m, 패킷);
            }
        }
        /// <summary>
        /// Same as the Dictionary overload, but anonymous-object packets are turned into a
        /// dictionary by a JSON round trip before local handling. HandlePacketLocally therefore
        /// sees the same shape it gets from the wire.
        /// </summary>
        private void BroadcastToMembers(List<string> 멤버들, object 패킷, string 제외이름 = null)
        {
            if (멤버들 == null) return;
            List<string> 명단; lock (그룹락) { 명단 = new List<string>(멤버들); }   // 이름 변경이 참여자 목록을 바꾸는 중에 열거하지 않는다
            foreach (string m in 명단)
            {
                if (string.IsNullOrWhiteSpace(m)) continue;
                if (제외이름 != null && m == 제외이름) continue;
                if (m == 서버표시이름) { try { HandlePacketLocally(ToDictionary(패킷)); } catch { } continue; }
                RouteToUser(m, 패킷);
            }
        }

        /// <summary>
        /// The latest failure text for the UI. StartClient clears it; connect or send errors,
        /// login_reject and server_stop set it.
        /// </summary>
        public string 마지막연결오류 { get; private set; }
        private void StartClient()
        {
            // Connects synchronously, sends login with the name, the password hash and the avatar
            // as base64 ("" when there is none), then starts the background receive thread. A
            // rejection arrives later as a login_reject packet.
            try
            {
                마지막연결오류 = null;
                클라 = new TcpClient();
                클라.Connect(서버IP, 포트);
                NetworkStream stm = 클라.GetStream();
                BinaryReader r = new BinaryReader(stm, Encoding.UTF8);
                BinaryWriter w = new BinaryWriter(stm, Encoding.UTF8);
                SendPacket(w, new { 종류 = "login", 이름 = 사용자이름, 인증 = 접속비밀번호해시, 아바타 = 내아바타 != null ? Convert.ToBase64String(내아바타) : "" });
                클라수신스레드 = new Thread(() => ClientReceiveLoop(r));
                클라수신스레드.IsBackground = true;
                클라수신스레드.Start();
            }
            catch (Exception ex)
            {
                // On failure the message is stored and 연결끊김 fires, so callers use the same path as
                // for a later disconnect.
                마지막연결오류 = ex.Message;
                AppLog.오류("서버 접속(" + 서버IP + ":" + 포트 + ")", ex);
                try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { }
            }
        }

        private void ClientReceiveLoop(BinaryReader r)
        {
            // 연결끊김 is raised in finally on every exit, including after Stop and after the server
            // closes a rejected login.
            try
            {
                while (!중지요청)
                {
                    var packet = ReadMessage(r);
                    if (packet == null) break;
                    HandlePacketLocally(packet);
                }
            }
            catch (Exception ex) { if (!중지요청) AppLog.오류("", ex); }
            finally { try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } }
        }

        private void HandlePacketLocally(Dictionary<string, object> p)
        {
            // The shared dispatcher for both roles. Received chat and group message times are
            // stamped with DateTime.Now; the sender's 시간 field is not read.
            string t = GetString(p, "종류");
            if (t == "userlist") { List<string> names = GetStringList(p, "목록"); try { 사용자리스트갱신?.Invoke(this, names); } catch { } }
            else if (t == "chat")
            {
                var m = new ChatMessage { 보낸이 = GetString(p, "보낸이"), 받는이 = GetString(p, "받는이"), 내용 = GetString(p, "내용"), 시간 = DateTime.Now };
                try { 메시지수신?.Invoke(this, m); } catch { }
            }
            else if (t == "group_created")
            {
                var gc = new GroupCreateNotify { 방키 = GetString(p, "방키"), 방이름 = GetString(p, "방이름"), 참여자 = GetStringList(p, "참여자") };
                try { 그룹생성알림?.Invoke(this, gc); } catch { }
            }
            else if (t == "group_message")
            {
                var gm = new GroupChatMessage { 방키 = GetString(p, "방키"), 보낸이 = GetString(p, "보낸이"), 내용 = GetString(p, "내용"), 시간 = DateTime.Now };
                try { 그룹메시지수신?.Invoke(this, gm); } catch { }
            }
            else if (t == "file")
            {
                FileMessage fm = DecodeFileMessage(p);
                try { 파일수신?.Invoke(this, fm); } catch { }
            }
            else if (t == "file_begin")
            {
                // The target is chatlogs/<SafeName(sender)>/<local time as
                // yyyyMMdd_HHmmss_><SafeName(file name)> under the base directory. For example,
                // sender "kim" and file "a.txt" give chatlogs/kim/<timestamp>_a.txt.
                string tid = GetString(p, "전송ID");
                string from = GetString(p, "보낸이");
                string fileName = GetString(p, "파일명");
                string 방키 = GetString(p, "방키");
                long total = GetLong(p, "길이");
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chatlogs", SafeName(from));
                Directory.CreateDirectory(dir);
                string dest = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + SafeName(fileName));
                Stream ws;
                // First tries an encrypting writer at the path plus ".enc". If that throws, it
                // writes plain bytes to the original path. 경로 records whichever file was actually
                // created.
                try { string enc = dest + ".enc"; ws = FileCrypto.CreateEncryptWriter(enc); dest = enc; }
                catch (Exception ex) { AppLog.오류("수신 파일 암호화 저장 실패 — 평문 폴백(" + Path.GetFileName(dest) + ")", ex); ws = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read); }
                var st = new FileAssembleState { 경로 = dest, 총길이 = total, 받은 = 0, 스트림 = ws };
                lock (수신상태) { 수신상태[tid] = st; }
                try { 파일진행?.Invoke(this, new FileTransferProgressEventArgs { 전송ID = tid, 상대 = from, 방키 = 방키, 현재 = 0, 총길이 = total, 수신여부 = true, 파일명 = fileName }); } catch { }
            }
            else if (t == "file_chunk")
            {
                // Invalid base64 gives an empty array, which writes nothing, and a chunk for an
                // unknown 전송ID is ignored. 받은 counts decoded bytes, not base64 characters.
                string tid = GetString(p, "전송ID");
                string b64 = GetString(p, "데이터");
                byte[] data = new byte[0];
                try { data = Convert.FromBase64String(b64); } catch { }
                FileAssembleState st = null;
                lock (수신상태) { if (수신상태.ContainsKey(tid)) st = 수신상태[tid]; }
                if (st != null && data != null)
                {
                    st.스트림.Write(data, 0, data.Length);
                    st.받은 += data.Length;
                    try { 파일진행?.Invoke(this, new FileTransferProgressEventArgs { 전송ID = tid, 현재 = st.받은, 총길이 = st.총길이, 수신여부 = true }); } catch { }
                }
            }
            else if (t == "file_end")
            {
                // Takes the state out of 수신상태 under the lock, then flushes and closes the stream
                // outside it. The final progress event reports 현재 = 총길이 whether or not that many
                // bytes arrived.
                string tid = GetString(p, "전송ID");
                FileAssembleState st = null;
                lock (수신상태)
                {
                    if (수신상태.ContainsKey(tid)) { st = 수신상태[tid]; 수신상태.Remove(tid); }
                }
                if (st != null)
                {
                    try { st.스트림.Flush(); st.스트림.Close(); }
                    catch (Exception ex) { AppLog.오류("수신 파일 마감(" + Path.GetFileName(st.경로) + ")", ex); }
                    try { 파일진행?.Invoke(this, new FileTransferProgressEventArgs { 전송ID = tid, 현재 = st.총길이, 총길이 = st.총길이, 수신여부 = true, 완료 = true, 저장경로 = st.경로 }); } catch { }
                }
            }
            else if (t == "file_cancel")
            {
                // Closes and deletes the partial file. The cancelled-progress event fires even
                // when the 전송ID is unknown.
                string tid = GetString(p, "전송ID");
                string reason = GetString(p, "이유");
                FileAssembleState st = null;
                lock (수신상태)
                {
                    if (수신상태.ContainsKey(tid)) { st = 수신상태[tid]; 수신상태.Remove(tid); }
                }
                if (st != null) { try { st.스트림.Close(); } catch { } try { File.Delete(st.경로); } catch { } }
                try { 파일진행?.Invoke(this, new FileTransferProgressEventArgs { 전송ID = tid, 취소됨 = true, 이유 = reason, 수신여부 = true }); } catch { }
            }
            else if (t == "avatar")
            {
                try
                {
                    // Malformed base64 throws and is logged; blank fields are ignored.
                    string who = GetString(p, "이름");
                    string b64 = GetString(p, "데이터");
                    if (!string.IsNullOrEmpty(who) && !string.IsNullOrEmpty(b64))
                    {
                        byte[] bytes = Convert.FromBase64String(b64);
                        try { 아바타수신?.Invoke(this, new AvatarInfo { 이름 = who, 데이터 = bytes }); } catch { }
                    }
                }
                catch (Exception ex) { AppLog.오류("", ex); }
            }
            else if (t == "renamed")
            {
                try
                {
                    string 구 = GetString(p, "구이름");
                    string 신 = GetString(p, "새이름");
                    // When the renamed user is this one, both name fields change, so later packets
                    // carry the new name.
                    if (구 == 사용자이름) { 사용자이름 = 신; 서버표시이름 = 신; }
                    try { 이름변경수신?.Invoke(this, new RenameInfo { 구이름 = 구, 새이름 = 신 }); } catch { }
                }
                catch (Exception ex) { AppLog.오류("", ex); }
            }
            else if (t == "rename_reject")
            {
                try { 이름변경거부?.Invoke(this, GetString(p, "사유")); } catch { }
            }
            else if (t == "login_reject")
            {
                // Only records the reason and raises 연결끊김. The receive loop then ends when the
                // server closes the socket.
                마지막연결오류 = GetString(p, "사유");
                AppLog.오류("", 마지막연결오류);
                try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { }
            }
            else if (t == "server_stop")
            {
                마지막연결오류 = "서버가 종료되었습니다.";
                try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { }
            }
        }

        /// <summary>
        /// Client-only. Each call wraps the stream in a new BinaryWriter and never disposes it,
        /// because BinaryWriter.Dispose would close the shared NetworkStream. Time goes as ISO 8601
        /// round-trip text ("o"). On failure it records the error and raises 연결끊김.
        /// </summary>
        public void Send(ChatMessage 메시지)
        {
            if (서버모드) return;
            TcpClient c = 클라;
            if (c == null || !c.Connected) { try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } return; }
            try
            {
                NetworkStream stm = c.GetStream();
                BinaryWriter w = new BinaryWriter(stm, Encoding.UTF8);
                lock (클라전송락)
                {
                    SendPacket(w, new
                    {
                        종류 = "chat",
                        보낸이 = 메시지.보낸이,
                        받는이 = 메시지.받는이,
                        내용 = 메시지.내용,
                        시간 = 메시지.시간.ToString("o")
                    });
                }
            }
            catch (Exception ex) { 마지막연결오류 = ex.Message; AppLog.오류("", ex); try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } }
        }

        /// <summary>
        /// Sends a message from the server user to one client: it is logged, then routed. An
        /// offline recipient drops it silently.
        /// </summary>
        public void SendFromServer(ChatMessage 메시지)
        {
            if (!서버모드) return;
            if (서버전체대화저장) ChatStorage.서버보관1대1(메시지.보낸이, 메시지.받는이, 메시지.보낸이, 메시지.내용);
            object pkt = new
            {
                종류 = "chat",
                보낸이 = 메시지.보낸이,
                받는이 = 메시지.받는이,
                내용 = 메시지.내용,
                시간 = 메시지.시간.ToString("o")
            };
            RouteToUser(메시지.받는이, pkt);
        }

        /// <summary>
        /// The server replaces the requester with the session name. The result arrives
        /// asynchronously as group_created, with the new room key.
        /// </summary>
        public void SendGroupCreate(GroupCreateRequest 요청)
        {
            if (서버모드) return;
            TcpClient c = 클라;
            if (c == null || !c.Connected) { try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } return; }
            try
            {
                NetworkStream stm = c.GetStream();
                BinaryWriter w = new BinaryWriter(stm, Encoding.UTF8);
                lock (클라전송락)
                {
                    SendPacket(w, new { 종류 = "group_create", 요청자 = 요청.요청자, 방이름 = 요청.방이름, 참여자 = (요청.참여자 ?? new List<string>()).ToArray() });
                }
            }
            catch (Exception ex) { 마지막연결오류 = ex.Message; AppLog.오류("", ex); try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } }
        }

        /// <summary>
        /// The server excludes the sender from the fan-out, so this client never gets its own group
        /// message back.
        /// </summary>
        public void SendGroupMessage(GroupChatMessage 메시지)
        {
            if (서버모드) return;
            TcpClient c = 클라;
            if (c == null || !c.Connected) { try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } return; }
            try
            {
                NetworkStream stm = c.GetStream();
                BinaryWriter w = new BinaryWriter(stm, Encoding.UTF8);
                lock (클라전송락)
                {
                    SendPacket(w, new { 종류 = "group_message", 방키 = 메시지.방키, 보낸이 = 메시지.보낸이, 내용 = 메시지.내용, 시간 = 메시지.시간.ToString("o") });
                }
            }
            catch (Exception ex) { 마지막연결오류 = ex.Message; AppLog.오류("", ex); try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } }
        }

        /// <summary>
        /// The server-side version of the group_create branch. The request's own participant list
        /// is stored without a copy, with the requester appended, so the group shares that list
        /// object with the caller.
        /// </summary>
        public void CreateGroupFromServer(GroupCreateRequest 요청)
        {
            if (!서버모드 || 요청 == null || string.IsNullOrWhiteSpace(요청.방이름)) return;
            List<string> 참 = 요청.참여자 ?? new List<string>();
            if (!string.IsNullOrWhiteSpace(요청.요청자) && !참.Contains(요청.요청자)) 참.Add(요청.요청자);
            string 방키 = Guid.NewGuid().ToString("N");
            var g = new GroupInfo { 방키 = 방키, 방이름 = 요청.방이름, 참여자 = 참 };
            lock (그룹락) { 그룹목록[방키] = g; }
            var pkt = new Dictionary<string, object> { { "종류", "group_created" }, { "방키", g.방키 }, { "방이름", g.방이름 }, { "참여자", g.참여자.ToArray() } };
            BroadcastToMembers(g.참여자, pkt, null);
        }

        public void SendGroupMessageFromServer(GroupChatMessage 메시지)
        {
            // Requires a known room key; the server user is not checked for membership. The server
            // user is excluded from the fan-out as sender, so the message is not also handled
            // locally.
            if (!서버모드 || 메시지 == null || string.IsNullOrWhiteSpace(메시지.방키)) return;
            GroupInfo g = null;
            lock (그룹락) { 그룹목록.TryGetValue(메시지.방키, out g); }
            if (g == null) return;
            if (서버전체대화저장) ChatStorage.서버보관그룹(g.방이름, 메시지.보낸이, 메시지.내용);
            object pkt = new { 종류 = "group_message", 방키 = 메시지.방키, 보낸이 = 메시지.보낸이, 내용 = 메시지.내용, 시간 = 메시지.시간.ToString("o") };
            BroadcastToMembers(g.참여자, pkt, 메시지.보낸이);
        }

        public void RequestUserList()
        {
            // Client-only. The answer arrives as a userlist packet through the receive thread.
            if (서버모드) return;
            TcpClient c = 클라;
            if (c == null || !c.Connected) return;
            try
            {
                BinaryWriter w = new BinaryWriter(c.GetStream(), Encoding.UTF8);
                lock (클라전송락) { SendPacket(w, new { 종류 = "userlist_req" }); }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        /// <summary>
        /// Sends the whole file in one frame as base64. Base64 grows data by 4/3, and ReadMessage
        /// rejects frames over 8 MiB, so the payload must stay under about 6 MiB, JSON fields
        /// included.
        /// </summary>
        public void SendFile(FileMessage f)
        {
            if (서버모드) return;
            TcpClient c = 클라;
            if (c == null || !c.Connected) { try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } return; }
            try
            {
                NetworkStream stm = c.GetStream();
                BinaryWriter w = new BinaryWriter(stm, Encoding.UTF8);
                lock (클라전송락) { SendPacket(w, EncodeFilePacket(f)); }
            }
            catch (Exception ex) { 마지막연결오류 = ex.Message; AppLog.오류("", ex); try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } }
        }

        public void SendFileFromServer(FileMessage f)
        {
            if (!서버모드) return;
            // An offline or unknown recipient drops the packet silently.
            RouteToUser(f.받는이, EncodeFilePacket(f));
        }

        /// <summary>
        /// Streams a file as file_begin (with total length), then file_chunk frames of at most 청크크기
        /// raw bytes each, then file_end. Each chunk frame must also stay under the receiver's 8
        /// MiB limit after base64. An unreadable length reports total 0. Progress events carry 수신 =
        /// false.
        /// </summary>
        public void SendFileStream(string 받는이, string 전체경로, string 표시파일명, int 청크크기)
        {
            string tid = Guid.NewGuid().ToString("N");
            long total = 0;
            try { total = new FileInfo(전체경로).Length; } catch { }

            if (서버모드)
            {
                // The server can stream only to a connected session. The server's own name has no
                // session, so such a transfer returns without any event.
                ClientState st = GetSession(받는이);
                if (st == null) return;
                SendToClient(st, new { 종류 = "file_begin", 전송ID = tid, 보낸이 = 사용자이름, 받는이 = 받는이, 파일명 = 표시파일명, 길이 = total });

                long sent = 0;
                using (FileStream fs = new FileStream(전체경로, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buf = new byte[청크크기];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        string b64 = Convert.ToBase64String(buf, 0, n);
                        SendToClient(st, new { 종류 = "file_chunk", 전송ID = tid, 받는이 = 받는이, 데이터 = b64 });
                        sent += n;
                        SafeRaiseProgress(tid, 받는이, sent, total, false, false, false, null, 표시파일명);
                    }
                }
                SendToClient(st, new { 종류 = "file_end", 전송ID = tid, 받는이 = 받는이 });
                SafeRaiseProgress(tid, 받는이, total, total, false, true, false, null, 표시파일명);
                return;
            }
            else
            {
                TcpClient c = 클라;
                if (c == null || !c.Connected) { try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } return; }
                BinaryWriter w = new BinaryWriter(c.GetStream(), Encoding.UTF8);
                // The lock is held per frame, not for the whole transfer, so chat packets can
                // interleave between chunks. Receivers keep chunks apart by 전송ID.
                lock (클라전송락)
                {
                    SendPacket(w, new { 종류 = "file_begin", 전송ID = tid, 보낸이 = 사용자이름, 받는이 = 받는이, 파일명 = 표시파일명, 길이 = total });
                }

                long sent = 0;
                using (FileStream fs = new FileStream(전체경로, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buf = new byte[청크크기];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        string b64 = Convert.ToBase64String(buf, 0, n);
                        lock (클라전송락)
                        {
                            SendPacket(w, new { 종류 = "file_chunk", 전송ID = tid, 받는이 = 받는이, 데이터 = b64 });
                        }
                        sent += n;
                        SafeRaiseProgress(tid, 받는이, sent, total, false, false, false, null, 표시파일명);
                    }
                }
                lock (클라전송락)
                {
                    SendPacket(w, new { 종류 = "file_end", 전송ID = tid, 받는이 = 받는이 });
                }
                SafeRaiseProgress(tid, 받는이, total, total, false, true, false, null, 표시파일명);
            }
        }

        /// <summary>Send file stream targeted at a group (방키).</summary>
        public void SendFileStreamWithRoomKey(string 받는이_미사용, string 전체경로, string 표시파일명, int 청크크기, string 방키)
        {
            // In server mode the file is re-read and streamed to each online member in turn, with
            // the same 전송ID, skipping the server user. In client mode it is sent once with 방키, and
            // the server fans it out.
            string tid = Guid.NewGuid().ToString("N");
            long total = 0;
            try { total = new FileInfo(전체경로).Length; } catch { }
            if (서버모드)
            {
                GroupInfo g = null;
                lock (그룹락) { if (!string.IsNullOrWhiteSpace(방키)) 그룹목록.TryGetValue(방키, out g); }
                if (g == null || g.참여자 == null || g.참여자.Count == 0) return;
                List<string> 명단; lock (그룹락) { 명단 = new List<string>(g.참여자); }   // 전송 중 이름 변경이 목록을 바꿔도 열거가 깨지지 않게
                foreach (string m in 명단)
                {
                    if (string.IsNullOrWhiteSpace(m)) continue;
                    if (m == 서버표시이름) continue;
                    ClientState st = GetSession(m);
                    if (st == null) continue;
                    SendToClient(st, new { 종류 = "file_begin", 방키 = 방키, 전송ID = tid, 보낸이 = 사용자이름, 파일명 = 표시파일명, 길이 = total });
                    long sent = 0;
                    using (FileStream fs = new FileStream(전체경로, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] buf = new byte[청크크기];
                        int n;
                        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                        {
                            string b64 = Convert.ToBase64String(buf, 0, n);
                            SendToClient(st, new { 종류 = "file_chunk", 전송ID = tid, 방키 = 방키, 데이터 = b64 });
                            sent += n;
                            SafeRaiseProgress(tid, m, sent, total, false, false, false, null, 표시파일명);
                        }
                    }
                    SendToClient(st, new { 종류 = "file_end", 전송ID = tid, 방키 = 방키 });
                    SafeRaiseProgress(tid, m, total, total, false, true, false, null, 표시파일명);
                }
            }
            else
            {
                TcpClient c = 클라;
                if (c == null || !c.Connected) { try { 연결끊김?.Invoke(this, EventArgs.Empty); } catch { } return; }
                BinaryWriter w = new BinaryWriter(c.GetStream(), Encoding.UTF8);
                lock (클라전송락)
                {
                    SendPacket(w, new { 종류 = "file_begin", 전송ID = tid, 보낸이 = 사용자이름, 파일명 = 표시파일명, 길이 = total, 방키 = 방키 });
                }
                long sent = 0;
                using (FileStream fs = new FileStream(전체경로, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buf = new byte[청크크기];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        string b64 = Convert.ToBase64String(buf, 0, n);
                        lock (클라전송락)
                        {
                            SendPacket(w, new { 종류 = "file_chunk", 전송ID = tid, 보낸이 = 사용자이름, 데이터 = b64, 방키 = 방키 });
                        }
                        sent += n;
                        SafeRaiseProgress(tid, "", sent, total, false, false, false, null, 표시파일명);
                    }
                }
                lock (클라전송락)
                {
                    SendPacket(w, new { 종류 = "file_end", 전송ID = tid, 보낸이 = 사용자이름, 방키 = 방키 });
                }
                SafeRaiseProgress(tid, "", total, total, false, true, false, null, 표시파일명);
            }
        }

        /// <summary>
        /// Client-only, and it only notifies. Local progress state is not changed here; the server
        /// forwards the packet by 방키 or 받는이, as in its file branch.
        /// </summary>
        public void CancelTransfer(string 전송ID, string 이유, string 받는이 = null, string 방키 = null)
        {
            if (서버모드) return; // 단순화: 서버도 자신의 전송 취소는 생략
            TcpClient c = 클라;
            if (c == null || !c.Connected) return;
            BinaryWriter w = new BinaryWriter(c.GetStream(), Encoding.UTF8);
            lock (클라전송락)
            {
                SendPacket(w, new { 종류 = "file_cancel", 전송ID = 전송ID, 이유 = 이유, 받는이 = 받는이, 방키 = 방키 });   // 서버는 방키·받는이로 전달한다
            }
        }

        /// <summary>
        /// Receive-side state for one transfer. 받은 counts decoded bytes written so far, and 경로 is
        /// the file actually being written.
        /// </summary>
        private class FileAssembleState
        {
            public string 경로;
            public long 총길이;
            public long 받은;
            public Stream 스트림;
        }

        private object EncodeFilePacket(FileMessage f)
        {
            // Null data is sent as empty. 길이 is copied from the message as given.
            string b64 = Convert.ToBase64String(f.데이터 ?? new byte[0]);
            return new
            {
                종류 = "file",
                보낸이 = f.보낸이,
                받는이 = f.받는이,
                파일명 = f.파일명,
                Mime = f.Mime,
                길이 = f.길이,
                데이터 = b64,
                시간 = DateTime.Now.ToString("o")
            };
        }

        /// <summary>
        /// 길이 is recomputed from the decoded bytes, so the sender's 길이 field is ignored. Invalid
        /// base64 yields an empty file.
        /// </summary>
        private FileMessage DecodeFileMessage(Dictionary<string, object> p)
        {
            string b64 = GetString(p, "데이터");
            byte[] data = new byte[0];
            try { data = Convert.FromBase64String(b64); } catch { }
            return new FileMessage
            {
                보낸이 = GetString(p, "보낸이"),
                받는이 = GetString(p, "받는이"),
                파일명 = GetString(p, "파일명"),
                Mime = GetString(p, "Mime"),
                길이 = (data != null ? data.Length : 0),
                데이터 = data,
                시간 = DateTime.Now
            };
        }

        /// <summary>
        /// Writes a 4-byte big-endian length, then UTF-8 JSON. For example, a 10-byte body goes out
        /// as 00 00 00 0A followed by the 10 bytes. It takes no lock itself; callers hold the
        /// stream's send lock.
        /// </summary>
        private void SendPacket(BinaryWriter w, object obj)
        {
            string json = 직렬화기.Serialize(obj);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            byte[] len = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length));
            w.Write(len);
            w.Write(bytes);
            w.Flush();
        }

        /// <summary>
        /// Returns null on end of stream, a short read, a length of 0 or less or above 8 MiB
        /// (8,388,608 bytes), or bad JSON. Every caller treats null as the end of the connection.
        /// </summary>
        private Dictionary<string, object> ReadMessage(BinaryReader r)
        {
            try
            {
                byte[] lenBytes = r.ReadBytes(4);
                if (lenBytes == null || lenBytes.Length < 4) return null;
                int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(lenBytes, 0));
                if (len <= 0 || len > 8 * 1024 * 1024) return null;
                byte[] payload = r.ReadBytes(len);
                if (payload == null || payload.Length < len) return null;
                string json = Encoding.UTF8.GetString(payload);
                return 직렬화기.Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_' and turns an
        /// all-dots-or-spaces result into "_". For example, "a/b.txt" becomes "a_b.txt" and ".."
        /// becomes "_".
        /// </summary>
        private static string SafeName(string s)
        {
            if (s == null) s = "";
            s = s.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            if (s.Trim(new char[] { '.', ' ' }).Length == 0) s = "_";
            return s;
        }

        /// <summary>
        /// Never returns null: a missing or null value gives "", and non-strings go through
        /// Convert.ToString, so a number 5 becomes "5".
        /// </summary>
        private static string GetString(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            var s = d[key] as string;
            return s != null ? s : Convert.ToString(d[key]);
        }

        private static long GetLong(Dictionary<string, object> d, string key)
        {
            // A missing key or an unconvertible value returns 0.
            try { return Convert.ToInt64(d[key]); } catch { return 0; }
        }

        /// <summary>
        /// Always returns a list. Arrays from the deserializer may arrive as object[] or ArrayList;
        /// any other shape gives an empty list.
        /// </summary>
        private static List<string> GetStringList(Dictionary<string, object> d, string key)
        {
            List<string> list = new List<string>();
            if (d == null || !d.ContainsKey(key) || d[key] == null) return list;
            var arr = d[key] as object[];
            if (arr != null)
            {
                foreach (var o in arr) list.Add(Convert.ToString(o));
                return list;
            }
            var ar = d[key] as ArrayList;
            if (ar != null)
            {
                foreach (var o in ar) list.Add(Convert.ToString(o));
                return list;
            }
            return list;
        }

        private void SafeRaiseProgress(string 전송ID, string 상대, long 현재, long 총, bool 수신, bool 완료, bool 취소, string 이유 = null, string 파일명 = null)
        {
            try { 파일진행?.Invoke(this, new FileTransferProgressEventArgs { 전송ID = 전송ID, 상대 = 상대, 현재 = 현재, 총길이 = 총, 수신여부 = 수신, 완료 = 완료, 취소됨 = 취소, 이유 = 이유, 파일명 = 파일명 }); } catch { }
        }

        private Dictionary<string, object> ToDictionary(object obj)
        {
            // Returns null on failure. HandlePacketLocally then reads "" as the type and matches
            // no branch.
            try
            {
                string json = 직렬화기.Serialize(obj);
                return 직렬화기.Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }
    }
}
