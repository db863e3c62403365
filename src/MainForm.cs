/*
 * Main chat window. It builds a toolbar and a combined user and group sidebar. On Load it starts a
 * NetworkService in server or client mode. Network events are marshalled onto the UI thread and
 * routed into per-conversation ChatWindow instances. Each conversation is found or created by name
 * in 대화들, lines are written through ChatStorage, and unread counts feed the sidebar badges and the
 * tray icon. Group rooms are kept by room key in 그룹사전, and in-flight incoming transfers by
 * transfer ID in 진행항목 and 진행대화. Pressing X only hides the form to the tray; full shutdown runs
 * when 실제종료요청 is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SmartSecurityChat.UI;

namespace SmartSecurityChat
{
    /// <summary>
    /// Network event handlers switch to the UI thread through Invoke or BeginInvoke before touching
    /// the conversation, group or transfer dictionaries. Those collections are therefore read and
    /// written from UI-thread code paths.
    /// </summary>
    public class MainForm : ChromeForm
    {
        private string 사용자이름;
        /// <summary>
        /// Kept as entered; only its Sha256Hex is handed to the network service in Load.
        /// </summary>
        private string 접속비밀번호;
        /// <summary>
        /// Loaded from config in Load and used only in status text and disconnect messages; in
        /// server mode the status bar shows 내표시IP instead.
        /// </summary>
        private string 접속서버IP = "";
        private string 내표시IP = "";       // 서버 모드일 때 내 사설IP (타이틀바 표시용)
        /// <summary>
        /// Replaced in Load by the configured port (or 5400 when no config is returned); both
        /// status text and firewall prompts use this value.
        /// </summary>
        private int 접속포트 = 5400;
        private bool 서버모드;
        private NetworkService 네트워크;
        private NotifyIcon 트레이아이콘;
        private ContextMenuStrip 트레이메뉴;
        /// <summary>
        /// Falls back to SystemIcons.Application when favicon.ico cannot be loaded.
        /// </summary>
        private Icon 트레이기본아이콘;      // favicon.ico — 기본·로그아웃 상태
        /// <summary>
        /// When favicon-unread.ico cannot be loaded this refers to the default icon, so the tray
        /// icon looks the same with or without unread messages.
        /// </summary>
        private Icon 트레이안읽음아이콘;    // favicon-unread.ico — 안 읽은 메시지 있을 때
        /// <summary>
        /// FormClosing checks this to decide between hiding to the tray and really shutting down.
        /// It is set by the tray "종료" item, by a failed start and by a disconnect.
        /// </summary>
        private bool 실제종료요청;
        /// <summary>
        /// Set together with 실제종료요청 when the form closes because of a start failure or a lost
        /// connection. Its setter is private, so outside code can only read it after the form
        /// closes.
        /// </summary>
        public bool 로그인화면복귀요청 { get; private set; }
        /// <summary>
        /// Makes the disconnect handler run its message box and close sequence once, even if the
        /// service raises 연결끊김 more than once.
        /// </summary>
        private bool 끊김처리됨;
        /// <summary>
        /// Becomes true only after Start returns without throwing and false on disconnect; in
        /// client mode it selects "연결됨" or "연결 끊김" in the status bar.
        /// </summary>
        private bool 연결됨상태;
        /// <summary>
        /// Count of the last user list with the local user removed; shown in the server status
        /// text.
        /// </summary>
        private int 접속자수;

        /// <summary>
        /// Chunk size in bytes passed to SendFileStream and SendFileStreamWithRoomKey for every
        /// outgoing file.
        /// </summary>
        private const int 전송청크크기 = 65536;

        // ---------- 대화 모델 ----------
        private class 대화
        {
            /// <summary>
            /// Key in 대화들 and the name ChatStorage files are read and written under; for groups
            /// this is the room name, not the room key.
            /// </summary>
            public string 이름;
            /// <summary>
            /// Once set to true by 대화확보 it is never cleared by it, because later calls without
            /// group info leave it unchanged.
            /// </summary>
            public bool 그룹;
            public GroupInfo 정보;
            public ChatCanvas 캔버스;
            public ChatWindow 창;
            /// <summary>
            /// Raised by 항목추가 only for other people's non-system items while the window is not
            /// focused; cleared on activation and on 대화열기.
            /// </summary>
            public int 안읽음;
            /// <summary>
            /// Set before history is read, so history is never loaded twice for the same
            /// conversation object, even after a failed load.
            /// </summary>
            public bool 히스토리로드됨;
        }

        private readonly Dictionary<string, 대화> 대화들 = new Dictionary<string, 대화>();              // 대화키 -> 대화
        private readonly Dictionary<string, GroupInfo> 그룹사전 = new Dictionary<string, GroupInfo>(); // 방키 -> 그룹정보
        /// <summary>
        /// Entries here and in 진행대화 are added and removed together under the same transfer ID; an
        /// ID present in one is expected in the other.
        /// </summary>
        private readonly Dictionary<string, 채팅항목> 진행항목 = new Dictionary<string, 채팅항목>();    // 전송ID -> 항목
        private readonly Dictionary<string, 대화> 진행대화 = new Dictionary<string, 대화>();              // 전송ID -> 대화
        /// <summary>
        /// The previous user list, used to work out who joined or left since the last update.
        /// </summary>
        private readonly HashSet<string> 이전접속자 = new HashSet<string>();
        /// <summary>
        /// True until the first user list arrives, so the initial list does not produce a flood of
        /// "입장했습니다" lines.
        /// </summary>
        private bool 접속자초기수신 = true;

        /// <summary>
        /// Replaced as a whole on every user list update and never holds the local user's own name.
        /// </summary>
        private List<string> 현재접속자 = new List<string>();
        /// <summary>
        /// Owns the Image objects. A replaced or removed picture is disposed by the code that
        /// replaces it, so callers must not keep a reference past the next update.
        /// </summary>
        private readonly Dictionary<string, Image> 아바타들 = new Dictionary<string, Image>();

        // ===================== 컨트롤 =====================
        private readonly UserListPanel 사이드바 = new UserListPanel();
        private readonly DoubleBufferedPanel 툴바 = new DoubleBufferedPanel();
        private readonly FlatButton 버튼그룹 = new FlatButton { Kind = ButtonKind.Primary };
        private readonly FlatButton 버튼검색 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼메모 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼설정 = new FlatButton { Kind = ButtonKind.Ghost };

        /// <summary>
        /// Stores the login values and sizes the window through S(...). It builds the controls but
        /// starts no networking; that waits for the Load event, so a form that is never shown opens
        /// no sockets.
        /// </summary>
        public MainForm(string 사용자이름값, string 접속비밀번호값, bool 서버모드값)
        {
            InitializeComponent();
            사용자이름 = 사용자이름값;
            접속비밀번호 = 접속비밀번호값;
            서버모드 = 서버모드값;

            Text = 사용자이름 + " · " + (서버모드 ? "Server" : "Client");
            ClientSize = new Size(S(440), S(620));
            MinimumSize = new Size(S(340), S(320));
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            // Runs before Load so the toolbar and sidebar exist when MainForm_Load first calls
            // 사이드바갱신.
            화면구성();
            Load += MainForm_Load;
            FormClosing += MainForm_FormClosing;
        }

        // 실제 초기화는 MainForm_Load
        private void InitializeComponent()
        {
        }

        private void 화면구성()
        {
            // ---- 상단 툴바 ----
            툴바.Height = S(44);
            // The toolbar is painted manually: surface fill plus a one-pixel border line along its
            // bottom edge, redrawn on each Paint with the current theme colors.
            툴바.Dock = DockStyle.Top;
            툴바.Paint += (s, e) =>
            {
                using (SolidBrush b = new SolidBrush(Theme.C.Surface)) e.Graphics.FillRectangle(b, 툴바.ClientRectangle);
                using (Pen p = new Pen(Theme.C.Border)) e.Graphics.DrawLine(p, 0, 툴바.Height - 1, 툴바.Width, 툴바.Height - 1);
            };

            버튼그룹.Font = Theme.UI(9.0f, false);
            버튼그룹.Text = "＋ 그룹방";
            버튼그룹.SetBounds(S(8), S(6), S(84), S(32));
            버튼그룹.Click += BtnGroup_Click;

            버튼검색.Font = Theme.UI(9.0f, false);
            버튼검색.Text = "대화 검색";
            버튼검색.SetBounds(S(98), S(6), S(70), S(32));
            버튼검색.Click += btnSearch_Click;

            버튼메모.Font = Theme.UI(9.0f, false);
            버튼메모.SetBounds(S(174), S(6), S(74), S(32));
            버튼메모.Click += btnMemo_Click;
            // Sets the memo button caption from the stored memo count ("메모장" or "메모장 (n)").
            메모버튼갱신();

            버튼설정.Font = Theme.UI(9.0f, false);
            버튼설정.Text = "설정";
            버튼설정.Size = new Size(S(44), S(32));
            // Only the size is set here; its position follows the toolbar's Resize handler so it
            // stays right-aligned.
            버튼설정.Click += btnSettings_Click;

            툴바.Controls.Add(버튼그룹);
            툴바.Controls.Add(버튼검색);
            툴바.Controls.Add(버튼메모);
            툴바.Controls.Add(버튼설정);
            // Keeps the settings button pinned right: 52 scaled units from the right edge covers
            // its 44-unit width plus an 8-unit margin.
            툴바.Resize += (s, e) => { 버튼설정.Location = new Point(툴바.Width - S(52), S(6)); };

            // ---- 사이드바 (접속자/그룹 통합) ----
            사이드바.Dock = DockStyle.Fill;
            사이드바.폭조절가능 = false;  // 단일 패널
            사이드바.계정설정(사용자이름, 서버모드);
            // Group rows arrive with the room name, so the matching GroupInfo is looked up by
            // name; user rows open a 1:1 conversation with no group info.
            사이드바.열기요청 += (string 이름2, bool 그룹여부) =>
            {
                if (그룹여부) 대화열기(이름2, 그룹찾기(이름2), true);
                else 대화열기(이름2, null, true);
            };
            사이드바.새로고침요청 += () =>
            {
                // Only clients ask the network for a fresh list; in server mode the request does
                // nothing. Any exception is swallowed, including a call made before Load has
                // created 네트워크.
                try { if (!서버모드) 네트워크.RequestUserList(); } catch { }
            };
            // The sidebar asks for avatars through this lookup on each draw, so it always sees the
            // current 아바타들 contents.
            사이드바.아바타조회 = 아바타찾기;

            // Dock 순서: Fill 먼저, Top 나중 → 상단에 툴바
            Controls.Add(사이드바);
            Controls.Add(툴바);

            // ---- 테마 변경 전체 반영 ----
            Theme.변경됨 += 테마반영;
            // Applied once right away so the first paint already uses the current theme; after
            // that Theme.변경됨 triggers it.
            테마반영();
        }

        /// 테마 전환 시 정적으로 그려진 요소(폼/툴바/사이드바/메시지 캔버스)를 다시 그린다
        private void 테마반영()
        {
            // Everything here is wrapped in try/catch, because Theme.변경됨 is a static event and may
            // fire while controls are being torn down.
            try
            {
                툴바.BackColor = Theme.C.Surface;
                사이드바.BackColor = Theme.C.Surface;
                사이드바.Invalidate();
                툴바.Invalidate();
                // Conversation canvases are invalidated too, so message bubbles pick up the new
                // colors even in hidden windows.
                foreach (var kv in 대화들) if (kv.Value.캔버스 != null) kv.Value.캔버스.Invalidate();
            }
            catch { }
        }

        // ===================== 로드 =====================
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Mono 는 핸들을 다시 만들 때 Load 를 다시 올린다 — 두 번째 Load 는 아무것도 시작하지 않음
            if (네트워크 != null) return;

            // 시스템 트레이
            트레이메뉴 = new ContextMenuStrip();
            // "열기" restores the window from the tray; "종료" sets 실제종료요청 before Close, so
            // FormClosing takes the shutdown path instead of hiding.
            트레이메뉴.Items.Add("열기", null, (s2, e2) => { 복원(); });
            트레이메뉴.Items.Add("종료", null, (s2, e2) => { 실제종료요청 = true; Close(); });

            트레이아이콘 = new NotifyIcon();
            // Icons are loaded from the program directory at 16×16. A load failure is logged and
            // replaced by the system application icon so the tray icon still appears.
            try { 트레이기본아이콘 = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "favicon.ico"), 16, 16); }
            catch (Exception exIco) { AppLog.오류("", exIco); 트레이기본아이콘 = SystemIcons.Application; }
            try { 트레이안읽음아이콘 = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "favicon-unread.ico"), 16, 16); }
            catch { 트레이안읽음아이콘 = 트레이기본아이콘; }
            트레이아이콘.Icon = 트레이기본아이콘;
            트레이아이콘.Visible = true;
            트레이아이콘.Text = 트레이툴팁();   // ≤63자 제한
            트레이아이콘.ContextMenuStrip = 트레이메뉴;
            트레이아이콘.DoubleClick += (s2, e2) => { 복원(); };

            // 설정 불러오기 (포트·IP·히스토리보관)
            var cfg = AppConfig.LoadOrDefault();
            // A null config falls back to port 5400 and server 127.0.0.1.
            int 포트 = cfg != null ? cfg.포트 : 5400;
            string 서버IP = cfg != null ? cfg.서버IP : "127.0.0.1";
            접속서버IP = 서버IP;
            접속포트 = 포트;
            // If the local IP lookup throws, the configured server IP is shown in its place.
            try { 내표시IP = NetUtil.내IP(); } catch { 내표시IP = 서버IP; }

            // Firewall prompts run before Start so the user can allow the port before the listener
            // or the connection is attempted. A declined or failed prompt does not stop startup.
            if (서버모드)
            {
                // 서버 모드: TCP 리슨 포트 인바운드 규칙 한 번만 요청
                EnsureFirewallRule(포트);
            }
            else
            {
                // 이 PC 방화벽이 아웃바운드 차단 정책이면 서버 접속용 규칙 한 번만 요청
                EnsureOutboundFirewallRule(포트);
            }

            // The service receives the SHA-256 hex of the password, never the password text.
            네트워크 = new NetworkService(서버모드, 서버IP, 포트, 사용자이름, CryptoUtil.Sha256Hex(접속비밀번호));
            // Server-side logging of all conversations defaults to on when no config is available.
            네트워크.서버전체대화저장 = cfg != null ? cfg.서버전체대화저장 : true;
            네트워크.메시지수신 += 네트워크_메시지수신;
            네트워크.파일수신 += 네트워크_파일수신;
            네트워크.사용자리스트갱신 += 네트워크_사용자리스트갱신;
            네트워크.연결끊김 += 네트워크_연결끊김;
            네트워크.파일진행 += 네트워크_파일진행;
            네트워크.그룹생성알림 += 네트워크_그룹생성알림;
            네트워크.그룹메시지수신 += 네트워크_그룹메시지수신;
            네트워크.아바타수신 += 네트워크_아바타수신;
            네트워크.이름변경수신 += 네트워크_이름변경수신;
            // The rejection may be raised off the UI thread, so the message box is queued with
            // BeginInvoke instead of being shown directly.
            네트워크.이름변경거부 += (s2, 사유) =>
            {
                BeginInvoke(new Action(() =>
                    MessageBox.Show(this, "이름을 변경할 수 없습니다.\n\n사유: " + 사유, "이름 변경",
                                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation)));
            };

            // The own avatar is loaded before the network starts so the first sidebar and canvas
            // paint can already show it.
            내아바타로드();

            try
            {
                네트워크.Start();
                // Set only after Start returns; if Start throws, the flag stays false.
                연결됨상태 = true;
            }
            catch (Exception ex)
            {
                AppLog.오류(서버모드 ? "서버 시작 실패 (포트 " + 포트 + ")" : "네트워크 시작 실패", ex);
                MessageBox.Show(this,
                    (서버모드
                        ? "서버를 시작할 수 없습니다 (TCP " + 포트 + ").\n\n사유: " + ex.Message +
                          "\n\n같은 포트를 쓰는 프로그램(이미 실행 중인 서버 포함)이 있는지 확인 후 다시 시도하세요."
                        : "네트워크를 시작할 수 없습니다.\n\n사유: " + ex.Message)
                    + "\n\n확인을 누르면 로그인 화면으로 돌아갑니다.",
                    "시작 실패", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Start failed: mark the close as a real exit and request a return to login, then
                // close. Close is queued with BeginInvoke so it runs after the Load handler has
                // returned.
                로그인화면복귀요청 = true;
                실제종료요청 = true;
                BeginInvoke(new Action(() => Close()));
                return;
            }

            // First sidebar render after start-up, with empty user and group lists until the
            // network reports them.
            사이드바갱신();
        }

        // ===================== 대화 확보 / 열기 =====================
        private GroupInfo 그룹찾기(string 방이름)
        {
            // Linear scan by display name that returns the first match. Two rooms with the same
            // name both resolve to the first one found, and an unknown name yields null.
            foreach (var kv in 그룹사전)
            {
                if (kv.Value != null && kv.Value.방이름 == 방이름) return kv.Value;
            }
            return null;
        }

        /// <summary>
        /// Get-or-create for a conversation keyed by name. An existing one is only upgraded to a
        /// group when group info is given, never downgraded. A new one gets a canvas, a ChatWindow
        /// wired to send, file and activation handlers, and its stored history. The window is
        /// created but not shown; 대화열기 shows it.
        /// </summary>
        private 대화 대화확보(string 이름, GroupInfo 그룹정보)
        {
            대화 c;
            if (대화들.TryGetValue(이름, out c))
            {
                if (그룹정보 != null) { c.그룹 = true; c.정보 = 그룹정보; }
                return c;
            }

            c = new 대화 { 이름 = 이름, 그룹 = (그룹정보 != null), 정보 = 그룹정보 };
            c.캔버스 = new ChatCanvas { Dock = DockStyle.Fill };
            // Canvases read file contents through LoadFileBytes, so encrypted attachments are
            // decrypted on demand for display.
            c.캔버스.파일로더 = LoadFileBytes;
            c.캔버스.아바타조회 = 아바타찾기;
            // An empty stored path is passed as null, which makes OpenSavedFile report that the
            // file does not exist.
            c.캔버스.항목열기 += (it) => { OpenSavedFile(string.IsNullOrEmpty(it.파일경로) ? null : it.파일경로); };

            string 제목 = 이름 + (c.그룹 ? " · 그룹" : "") + " — SmartSecurityChat";
            ChatWindow 창 = new ChatWindow(이름, 제목, c.캔버스);
            // Handlers capture the conversation object rather than its name, so they keep working
            // after 이름변경적용 re-keys it.
            창.텍스트전송 += (win, 본문) => { 메시지전송(c, 본문); };
            창.파일요청 += (win) => { 파일보내기UI(c); };
            창.파일드롭 += (win, 경로들) =>
            {
                // Each dropped path starts its own background send with its own progress item.
                foreach (string 경로 in 경로들) BeginSendWithProgress(c, 경로);
            };
            // Focusing the window clears its unread count and refreshes the sidebar badge and tray
            // icon.
            창.활성화됨 += (win) => { c.안읽음 = 0; 사이드바갱신(); };
            c.창 = 창;

            // Registered before history is loaded; 히스토리로드 works on the object directly, so the
            // order does not affect what is loaded.
            대화들[이름] = c;
            히스토리로드(c);
            return c;
        }

        private void 대화열기(string 이름, GroupInfo 그룹정보, bool 포커스)
        {
            // Creates the conversation and loads its history if needed, then shows the window and
            // clears unread. The sidebar refresh updates badges and the tray icon.
            대화 c = 대화확보(이름, 그룹정보);
            c.창.보이기();
            c.안읽음 = 0;
            사이드바갱신();
        }

        /// 대화에 항목 추가 + 저장(저장라인 있을 때) + 비활성일 때 토스트/안읽음
        private void 항목추가(대화 c, 채팅항목 it, string 저장라인)
        {
            // The line is persisted before display. A null 저장라인 means display only, used for
            // join/leave lines and for transfers that are still in progress.
            if (저장라인 != null) ChatStorage.SaveLine(c.이름, 저장라인);
            c.캔버스.Add(it);

            // The window counts as seen only when it is visible, not minimized and holds focus. In
            // that case the canvas scrolls to the newest item and no unread count, sound or toast
            // follows.
            bool 창보임 = c.창 != null && c.창.Visible && c.창.WindowState != FormWindowState.Minimized && c.창.ContainsFocus;
            if (창보임)
            {
                c.캔버스.바닥으로();
                return;
            }

            // Own messages and system lines in an unseen window are added silently; only other
            // people's text and files raise unread, play a sound and show a toast.
            if (!it.내것 && it.종류 != 채팅항목종류.시스템)
            {
                c.안읽음++;
                사이드바갱신();
                System.Media.SystemSounds.Asterisk.Play();
                // Text shows its body as the preview; files show a tag plus the name, for example
                // "[이미지] a.png" or "[파일] report.pdf".
                string 미리보기 = (it.종류 == 채팅항목종류.텍스트)
                    ? it.본문
                    : "[" + (it.종류 == 채팅항목종류.이미지 ? "이미지" : "파일") + "] " + it.파일명;
                // Name and group flag are copied now, so clicking the toast reopens the
                // conversation by the name it had when the toast was created.
                string 키 = c.이름;
                bool 그룹여부 = c.그룹;
                ToastForm.표시(c.이름, 미리보기, () => 대화열기(키, 그룹여부 ? 그룹찾기(키) : null, true));
            }
        }

        /// <summary>
        /// Each stored line is parsed by ChatStorage.ParseLine into a timestamp and body, and the
        /// body is turned into an item by 라인해석. Lines with no timestamp get the current time.
        /// Unparseable bodies are skipped, and any exception stops the load and is logged.
        /// </summary>
        private void 히스토리로드(대화 c)
        {
            if (c.히스토리로드됨) return;
            c.히스토리로드됨 = true;
            try
            {
                foreach (string line in ChatStorage.LoadLines(c.이름))
                {
                    DateTime? 시각;
                    string 본체 = ChatStorage.ParseLine(line, out 시각);
                    채팅항목 it = 라인해석(본체);
                    if (it != null)
                    {
                        it.시간 = 시각 ?? DateTime.Now;
                        c.캔버스.Add(it);
                    }
                }
                c.캔버스.바닥으로();
            }
            catch (Exception ex) { AppLog.오류("히스토리 복원(" + c.이름 + ")", ex); }
        }

        /// <summary>
        /// Turns one stored body into an item. A leading 상대줄표지 or "[나] " marks plain text and skips
        /// tag checks. A bare "[나]" marks an own line whose remainder may be a "[시스템] ", "[이미지] "
        /// or "[파일] " tag. Anything else is text, with "[name] " taken as the sender. Returns null
        /// for empty input.
        /// </summary>
        private 채팅항목 라인해석(string 줄)
        {
            if (string.IsNullOrEmpty(줄)) return null;

            bool 내것 = false, 텍스트 = false;   // 상대 줄과 "[나] " 줄은 본문이 태그처럼 보여도 텍스트다
            // Prefix lengths decide the cut: "[나] " is 4 characters and "[나]" is 3, so "[나][파일]
            // a.txt 저장: C:\a.txt" leaves "[파일] a.txt 저장: C:\a.txt" for the tag check.
            if (줄[0] == ChatStorage.상대줄표지) { 텍스트 = true; 줄 = 줄.Substring(1); }
            else if (줄.StartsWith("[나] ")) { 내것 = true; 텍스트 = true; 줄 = 줄.Substring(4); }
            else if (줄.StartsWith("[나]")) { 내것 = true; 줄 = 줄.Substring(3); }

            // "[시스템] " is 6 characters, so the remainder after it becomes the system text.
            if (!텍스트 && 줄.StartsWith("[시스템] "))
                return new 채팅항목 { 종류 = 채팅항목종류.시스템, 본문 = 줄.Substring(6), 시스템색 = Theme.C.Info };

            if (!텍스트 && (줄.StartsWith("[이미지] ") || 줄.StartsWith("[파일] ")))
            {
                bool 이미지 = 줄.StartsWith("[이미지] ");
                // "[이미지] " is 6 characters and "[파일] " is 5. Example: "[파일] report.pdf 저장:
                // C:\logs\x.enc" leaves "report.pdf 저장: C:\logs\x.enc".
                string 본 = 줄.Substring(이미지 ? 6 : 5);
                string 파일경로 = "";
                string 파일명 = 본;
                // The last "저장:" splits name from path. In the example, 파일명 becomes "report.pdf"
                // and 파일경로 "C:\logs\x.enc". Without the marker, the whole remainder is the name
                // and the path stays empty.
                int p = 본.LastIndexOf("저장:", StringComparison.Ordinal);
                if (p >= 0)
                {
                    파일경로 = 본.Substring(p + 3).Trim();
                    파일명 = 본.Substring(0, p).Trim();
                }
                long 파일크기 = 0;
                // The size is read from disk and is 0 when the file is missing or unreadable.
                try { if (File.Exists(파일경로)) 파일크기 = new FileInfo(파일경로).Length; } catch { }
                return new 채팅항목
                {
                    종류 = (이미지 && File.Exists(파일경로)) ? 채팅항목종류.이미지 : 채팅항목종류.파일,
                    내것 = 내것,
                    보낸이 = 내것 ? 사용자이름 : "",
                    파일명 = 파일명,
                    파일경로 = 파일경로,
                    파일크기 = 파일크기,
                    상태 = 파일상태.완료
                };
            }

            string 보낸이 = "";
            string 본문 = 줄;
            // Other people's lines like "[Kim] hi" yield sender "Kim" and body "hi". The end > 0
            // test requires at least one character between the brackets; without a "] " the whole
            // line is the body and the sender stays empty.
            if (!내것 && 줄.StartsWith("["))
            {
                int end = 줄.IndexOf("] ", StringComparison.Ordinal);
                if (end > 0 && end + 2 <= 줄.Length)
                {
                    보낸이 = 줄.Substring(1, end - 1);
                    본문 = 줄.Substring(end + 2);
                }
            }
            return new 채팅항목 { 종류 = 채팅항목종류.텍스트, 내것 = 내것, 보낸이 = 내것 ? 사용자이름 : 보낸이, 본문 = 본문 };
        }

        // ===================== 아바타 =====================

        /// 이름 → 아바타 이미지(없으면 null). 사이드바/메시지 캔버스에서 사용
        private Image 아바타찾기(string 이름)
        {
            // Null or empty names, and names without a stored picture, return null so callers draw
            // their default avatar.
            if (string.IsNullOrEmpty(이름)) return null;
            Image img;
            return 아바타들.TryGetValue(이름, out img) ? img : null;
        }

        /// <summary>
        /// Reloads profile.png from the program directory into 아바타들 under the current user name, or
        /// removes the entry when the file is gone. The previous image is looked up first and
        /// disposed only after the replacement is in place. An exception is logged and leaves the
        /// dictionary as it was at that point.
        /// </summary>
        private void 내아바타로드()
        {
            try
            {
                string 경로 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profile.png");
                Image 옛;
                아바타들.TryGetValue(사용자이름, out 옛);   // 바꾸거나 지운 사진은 아래에서 놓아 준다
                if (File.Exists(경로))
                {
                    // The bytes are read fully and the MemoryStream is not disposed, because GDI+
                    // images made with Image.FromStream need their stream open for the image's
                    // lifetime; reading into memory also keeps profile.png unlocked.
                    byte[] 데이터 = File.ReadAllBytes(경로);
                    MemoryStream ms = new MemoryStream(데이터);
                    아바타들[사용자이름] = Image.FromStream(ms);   // 스트림 생존 동안 유효
                }
                else
                {
                    아바타들.Remove(사용자이름);
                }
                if (옛 != null) 옛.Dispose();
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        private void 네트워크_아바타수신(object sender, AvatarInfo 정보)
        {
            try
            {
                // Announcements without data are ignored. The rest is queued onto the UI thread
                // because the dictionary and the controls belong to it.
                if (정보 == null || 정보.데이터 == null) return;
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The stream is left open for the same Image.FromStream lifetime reason as
                        // the own avatar.
                        MemoryStream ms = new MemoryStream(정보.데이터);
                        Image 옛;
                        아바타들.TryGetValue(정보.이름, out 옛);
                        아바타들[정보.이름] = Image.FromStream(ms);
                        if (옛 != null) 옛.Dispose();   // 바뀐 사진은 놓아 준다
                        사이드바.Invalidate();            // 사이드바 행 다시 그림
                        // Every canvas is repainted, hidden ones included, because any
                        // conversation may show this user's avatar.
                        foreach (var kv in 대화들) kv.Value.캔버스.Invalidate();  // 메시지 좌측 아바타
                    }
                    catch (Exception ex) { AppLog.오류("아바타 적용(" + 정보.이름 + ")", ex); }
                }));
            }
            catch { }
        }

        // ===================== 이름 변경 =====================
        private void 네트워크_이름변경수신(object sender, RenameInfo 정보)
        {
            try
            {
                // Renames with a missing old or new name are ignored; valid ones are applied on
                // the UI thread with BeginInvoke.
                if (정보 == null || string.IsNullOrEmpty(정보.구이름) || string.IsNullOrEmpty(정보.새이름)) return;
                BeginInvoke(new Action(() => 이름변경적용(정보.구이름, 정보.새이름)));
            }
            catch { }
        }

        /// <summary>
        /// Applies a rename seen on the network. Own name, title, tray tooltip and saved config
        /// follow it first. Then the avatar entry moves to the new key, the 1:1 conversation and
        /// its storage are re-keyed, and group participant lists are patched. Finally everything is
        /// repainted.
        /// </summary>
        private void 이름변경적용(string 구, string 신)
        {
            try
            {
                // 내 이름이 바뀌면 타이틀·사이드바·설정 저장 갱신
                if (구 == 사용자이름)
                {
                    사용자이름 = 신;
                    if (현재접속자.Remove(신)) 접속자수 = 현재접속자.Count;   // 서버는 새 사용자 목록을 이 적용보다 먼저 받는다 — 내 새 이름은 빼 둔다
                    Text = 사용자이름 + " · " + (서버모드 ? "Server" : "Client");
                    사이드바.계정설정(사용자이름, 서버모드);
                    트레이툴팁갱신();
                    // The new name is written to the config so the next start uses it; a save
                    // failure is only logged.
                    try { var cfg = AppConfig.LoadOrDefault(); cfg.이름 = 신; AppConfig.Save(cfg); }
                    catch (Exception ex) { AppLog.오류("", ex); }
                }

                // 아바타 매핑 이관
                Image 이미지;
                // The picture moves to the new key; any picture already stored under the new name
                // is overwritten in the dictionary.
                if (아바타들.TryGetValue(구, out 이미지)) { 아바타들.Remove(구); 아바타들[신] = 이미지; }

                // 1:1 대화창만 이름 변경 (그룹 대화는 제외)
                대화 c;
                // Only 1:1 conversations are keyed by a person's name; group conversations are
                // keyed by room name and are left alone.
                if (대화들.TryGetValue(구, out c) && !c.그룹)
                {
                    대화들.Remove(구);
                    // Storage is renamed before 이름 changes, so the system line saved just below
                    // lands in the renamed log.
                    ChatStorage.Rename(구, 신);
                    c.이름 = 신;
                    대화들[신] = c;
                    if (c.창 != null) c.창.이름갱신(신);
                    채팅항목 it = new 채팅항목 { 종류 = 채팅항목종류.시스템, 본문 = "'" + 구 + "' 님이 '" + 신 + "' (으)로 이름을 변경했습니다", 시스템색 = Theme.C.Info, 시간 = DateTime.Now };
                    // Saved as "[시스템] 이름 변경: A → B", which 라인해석 reads back as a system item on the
                    // next history load.
                    항목추가(c, it, "[시스템] 이름 변경: " + 구 + " → " + 신);
                }

                // 그룹 참여자 목록의 구 이름 교체
                foreach (var kv in 그룹사전)
                {
                    var plist = kv.Value.참여자;
                    if (plist == null) continue;
                    int 위치 = plist.IndexOf(구);
                    // IndexOf finds only the first occurrence, so each participant list has at
                    // most one entry replaced.
                    if (위치 >= 0) plist[위치] = 신;
                }

                foreach (var kv in 대화들) kv.Value.캔버스.Invalidate();
                사이드바갱신();
            }
            catch (Exception ex) { AppLog.오류("이름 변경 적용(" + 구 + "→" + 신 + ")", ex); }
        }

        /// <summary>
        /// Builds "SmartSecurityChat\n" plus name and mode, cut to 63 characters. Example: a
        /// 60-character name makes the text longer than 63, so the mode suffix is cut off.
        /// </summary>
        private string 트레이툴팁()
        {
            string 모드표시 = 서버모드 ? "서버 모드" : "사용자 모드";
            string t = "SmartSecurityChat\n" + 사용자이름 + " · " + 모드표시;
            return t.Length > 63 ? t.Substring(0, 63) : t;
        }

        private void 트레이툴팁갱신()
        {
            // Skipped before Load has created the tray icon; any exception is swallowed.
            try { if (트레이아이콘 != null) 트레이아이콘.Text = 트레이툴팁(); }
            catch { }
        }

        // ===================== 사이드바 =====================
        private void 사이드바갱신()
        {
            // 그룹 행 + 미리보기(마지막 대화·시각) 수집 → 통합 패널 갱신
            var 그룹행 = new List<UserListPanel.행항목>();
            // Group rows list every known room with its participant count (0 when the list is
            // null).
            foreach (var kv in 그룹사전)
            {
                GroupInfo g = kv.Value;
                그룹행.Add(new UserListPanel.행항목
                {
                    이름 = g.방이름,
                    그룹 = true,
                    참여자수 = g.참여자 != null ? g.참여자.Count : 0
                });
            }

            // Unread counts are keyed by conversation key: the user name for 1:1 chats and the
            // room name for groups.
            var 안읽음 = 대화들.ToDictionary(kv => kv.Key, kv => kv.Value.안읽음);
            // Previews are read from storage on every refresh.
            var 미리보기 = 미리보기수집();

            사이드바.갱신(현재접속자, 그룹행, 안읽음, 미리보기);

            // Every sidebar refresh also refreshes the status line and the tray icon.
            상태바갱신();

            // 트레이 아이콘 — 안 읽은 메시지 있으면 favicon-unread.ico
            try
            {
                if (트레이아이콘 != null)
                {
                    // The unread icon is shown while any conversation has unread items, and the
                    // default icon once all are zero.
                    bool 안읽음있음 = 대화들.Values.Any(c => c.안읽음 > 0);
                    트레이아이콘.Icon = 안읽음있음 ? 트레이안읽음아이콘 : 트레이기본아이콘;
                }
            }
            catch { }
        }

        /// 사이드바 행 미리보기용 — 대화별 마지막 표시 가능 항목
        private Dictionary<string, UserListPanel.미리보기항목> 미리보기수집()
        {
            // Previews are built only for users currently online; groups and offline users get
            // none. Each user's whole log is loaded and scanned from the end for the last line
            // that parses into a non-empty preview. A failure for one user skips that user only.
            Dictionary<string, UserListPanel.미리보기항목> map = new Dictionary<string, UserListPanel.미리보기항목>();
            foreach (string 키 in 현재접속자)
            {
                try
                {
                    List<string> lines = ChatStorage.LoadLines(키);
                    if (lines == null) continue;
                    for (int i = lines.Count - 1; i >= 0; i--)
                    {
                        DateTime? 시각;
                        string 본체 = ChatStorage.ParseLine(lines[i], out 시각);
                        채팅항목 it = 라인해석(본체);
                        if (it == null) continue;
                        string 텍스트 = 미리보기텍스트(it);
                        if (string.IsNullOrEmpty(텍스트)) continue;
                        // Only the newest usable line is kept; break stops the backward scan
                        // there.
                        map[키] = new UserListPanel.미리보기항목 { 텍스트 = 텍스트, 시각 = 시각표기(시각) };
                        break;
                    }
                }
                catch { }
            }
            return map;
        }

        private string 미리보기텍스트(채팅항목 it)
        {
            switch (it.종류)
            {
                // Images show as "[사진]" and files as "[파일] name". Text has carriage returns and
                // line feeds turned into spaces so the sidebar row stays on one line.
                case 채팅항목종류.이미지: return "[사진]";
                case 채팅항목종류.파일: return "[파일] " + it.파일명;
                case 채팅항목종류.시스템: return it.본문;
                default: return (it.본문 ?? "").Replace("\r", " ").Replace("\n", " ");
            }
        }

        private static string 시각표기(DateTime? t)
        {
            if (!t.HasValue) return "";
            DateTime dt = t.Value;
            // Today's items show hour and minute, such as "09:30"; older ones show month and day
            // in "M월 d일" form. A missing timestamp gives an empty string.
            return dt.Date == DateTime.Now.Date ? dt.ToString("HH:mm") : dt.ToString("M월 d일");
        }

        private void 상태바갱신()
        {
            // Servers show their own address and user count; clients show the server address and
            // whether they are connected. The last argument is always true in server mode.
            string 주소 = 서버모드 ? (내표시IP + ":" + 접속포트) : (접속서버IP + ":" + 접속포트);
            string 접속문구 = 서버모드 ? ("접속 " + 접속자수 + "명") : (연결됨상태 ? "연결됨" : "연결 끊김");
            사이드바.상태설정(주소, 접속문구, 서버모드 || 연결됨상태);
        }

        // ===================== 방화벽 =====================
        private void EnsureFirewallRule(int 포트)
        {
            // Does nothing if the inbound rule for this port already exists. Otherwise it asks
            // before adding the rule. A refusal or failed add shows the netsh command to run by
            // hand. Exceptions are logged so startup continues either way.
            try
            {
                if (FirewallHelper.InboundRuleExists(포트)) return;

                DialogResult r = MessageBox.Show(this,
                    "서버 모드 구동에 필요한 방화벽 인바운드 규칙이 등록되어 있지 않습니다.\n\n" +
                    "규칙: " + FirewallHelper.InboundRuleName(포트) + " (TCP " + 포트 + " 허용)\n\n" +
                    "지금 등록할까요? (관리자 권한 확인 창이 표시됩니다)",
                    "방화벽 규칙 등록",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes)
                {
                    MessageBox.Show(this,
                        "방화벽 규칙 없이 계속합니다.\n다른 PC 에서 접속이 안 되면 아래 규칙을 수동 등록하세요.\n\n" +
                        "netsh advfirewall firewall add rule name=\"" + FirewallHelper.InboundRuleName(포트) +
                        "\" dir=in action=allow protocol=TCP localport=" + 포트,
                        "방화벽 안내", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (FirewallHelper.AddInboundRule(포트))
                {
                    ToastForm.표시("방화벽 등록 완료", "인바운드 규칙 등록: TCP " + 포트, null);
                }
                else
                {
                    MessageBox.Show(this,
                        "방화벽 규칙 등록에 실패했습니다 (관리자 권한 거부 등).\n" +
                        "다른 PC 에서 접속이 안 되면 관리자 권한으로 아래 명령을 실행하세요.\n\n" +
                        "netsh advfirewall firewall add rule name=\"" + FirewallHelper.InboundRuleName(포트) +
                        "\" dir=in action=allow protocol=TCP localport=" + 포트,
                        "방화벽 등록 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                AppLog.오류("", ex);
            }
        }

        private void EnsureOutboundFirewallRule(int 포트)
        {
            try
            {
                // The outbound rule only matters when the firewall blocks outbound traffic by
                // default, so most PCs return here without a prompt.
                if (!FirewallHelper.IsOutboundBlocked()) return;          // 기본 허용이면 규칙 불필요
                if (FirewallHelper.OutboundRuleExists(포트)) return;      // 이 프로그램 규칙 있으면 끝

                DialogResult r = MessageBox.Show(this,
                    "이 PC 의 방화벽이 아웃바운드 기본 차단 정책입니다.\n" +
                    "서버 접속에 필요한 아웃바운드 규칙이 등록되어 있지 않습니다.\n\n" +
                    "규칙: " + FirewallHelper.OutboundRuleName(포트) + " (원격 TCP " + 포트 + " 허용)\n\n" +
                    "지금 등록할까요? (관리자 권한 확인 창이 표시됩니다)",
                    "방화벽 규칙 등록",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes)
                {
                    MessageBox.Show(this,
                        "방화벽 규칙 없이 계속합니다.\n서버 접속이 안 되면 관리자 권한으로 아래 명령을 실행하세요.\n\n" +
                        "netsh advfirewall firewall add rule name=\"" + FirewallHelper.OutboundRuleName(포트) +
                        "\" dir=out action=allow protocol=TCP remoteport=" + 포트,
                        "방화벽 안내", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (FirewallHelper.AddOutboundRule(포트))
                {
                    ToastForm.표시("방화벽 등록 완료", "아웃바운드 규칙 등록: 원격 TCP " + 포트, null);
                }
                else
                {
                    MessageBox.Show(this,
                        "방화벽 규칙 등록에 실패했습니다 (관리자 권한 거부 등).\n" +
                        "서버 접속이 안 되면 관리자 권한으로 아래 명령을 실행하세요.\n\n" +
                        "netsh advfirewall firewall add rule name=\"" + FirewallHelper.OutboundRuleName(포트) +
                        "\" dir=out action=allow protocol=TCP remoteport=" + 포트,
                        "방화벽 등록 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                AppLog.오류("", ex);
            }
        }

        // ===================== 파일 보관 (암호화) =====================

        private static byte[] LoadFileBytes(string 경로)
        {
            // Encrypted files are decrypted into memory and plain files are read as they are. Any
            // failure is logged and returns null to the canvas.
            try
            {
                return FileCrypto.IsEncrypted(경로) ? FileCrypto.DecryptToBytes(경로) : File.ReadAllBytes(경로);
            }
            catch (Exception ex) { AppLog.오류("파일 읽기(" + Path.GetFileName(경로 ?? "") + ")", ex); return null; }
        }

        private void OpenSavedFile(string 경로)
        {
            try
            {
                // A null, empty or missing path shows a notice instead of throwing.
                if (string.IsNullOrEmpty(경로) || !File.Exists(경로))
                {
                    MessageBox.Show(this, "파일이 존재하지 않습니다.\n" + 경로, "파일 열기",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Encrypted attachments are first decrypted to a temporary file and the shell
                // opens that copy; FileCrypto.CleanupTemp in FormClosing removes these copies.
                string 열을경로 = FileCrypto.IsEncrypted(경로) ? FileCrypto.DecryptToTempFile(경로) : 경로;
                // UseShellExecute hands the file to the program the OS associates with its
                // extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(열을경로) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.오류("파일 열기(" + Path.GetFileName(경로 ?? "") + ")", ex);
                MessageBox.Show(this, "파일을 열 수 없습니다.\n\n사유: " + ex.Message, "파일 열기 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private bool IsImageExt(string path)
        {
            // The check is case-insensitive on five extensions; a null path becomes "" and counts
            // as not an image.
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif";
        }

        // ===================== 수신 핸들러 =====================
        private void 네트워크_메시지수신(object sender, ChatMessage 메시지)
        {
            // Invoke is synchronous, so the raising thread waits until the UI has stored and shown
            // the message. The conversation is keyed by the sender's name.
            this.Invoke(new Action(() =>
            {
                대화 c = 대화확보(메시지.보낸이, null);
                채팅항목 it = new 채팅항목
                {
                    종류 = 채팅항목종류.텍스트,
                    내것 = false,
                    보낸이 = 메시지.보낸이,
                    본문 = 메시지.내용,
                    시간 = DateTime.Now
                };
                // The 상대줄표지 prefix makes the stored line read back as plain text, even when the
                // message itself starts with a tag like "[파일] ".
                항목추가(c, it, ChatStorage.상대줄표지 + "[" + 메시지.보낸이 + "] " + 메시지.내용);
            }));
        }

        private void 네트워크_그룹생성알림(object sender, GroupCreateNotify 알림)
        {
            try
            {
                // A notice without a room key is ignored. A null participant list becomes an empty
                // one so the join calls below never see null.
                if (알림 == null || string.IsNullOrWhiteSpace(알림.방키)) return;
                this.Invoke(new Action(() =>
                {
                    GroupInfo g = new GroupInfo { 방키 = 알림.방키, 방이름 = 알림.방이름, 참여자 = (알림.참여자 ?? new List<string>()) };
                    // The room is registered by key before the conversation is created, so group
                    // messages and file progress for this key can find it.
                    그룹사전[g.방키] = g;
                    대화 c = 대화확보(g.방이름, g);
                    채팅항목 it = new 채팅항목
                    {
                        종류 = 채팅항목종류.시스템,
                        본문 = "그룹방 생성 · 참여자: " + string.Join(", ", g.참여자),
                        시스템색 = Theme.C.Info,
                        시간 = DateTime.Now
                    };
                    항목추가(c, it, "[시스템] 그룹방 생성: " + g.방이름 + " / 참여자: " + string.Join(", ", g.참여자));
                    // New rooms are opened right away, which also clears the unread count the
                    // system line may have raised.
                    대화열기(g.방이름, g, true);
                    사이드바갱신();
                }));
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        private void 네트워크_그룹메시지수신(object sender, GroupChatMessage 메시지)
        {
            try
            {
                if (메시지 == null || string.IsNullOrWhiteSpace(메시지.방키)) return;
                // Group messages from the local user are dropped, because 메시지전송 already added and
                // stored them when they were sent.
                if (string.Compare(메시지.보낸이, 사용자이름, StringComparison.Ordinal) == 0) return;
                this.Invoke(new Action(() =>
                {
                    GroupInfo g;
                    // Messages for a room key not in 그룹사전 are discarded.
                    if (!그룹사전.TryGetValue(메시지.방키, out g)) return;
                    대화 c = 대화확보(g.방이름, g);
                    채팅항목 it = new 채팅항목
                    {
                        종류 = 채팅항목종류.텍스트,
                        내것 = false,
                        보낸이 = 메시지.보낸이,
                        본문 = 메시지.내용,
                        시간 = DateTime.Now
                    };
                    항목추가(c, it, ChatStorage.상대줄표지 + "[" + 메시지.보낸이 + "] " + 메시지.내용);
                }));
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        private void 네트워크_사용자리스트갱신(object sender, List<string> 목록)
        {
            this.Invoke(new Action(() =>
            {
                // 자기 자신 제외
                List<string> 새목록 = new List<string>();
                // The local user is removed by exact ordinal comparison; a null list gives an
                // empty list.
                if (목록 != null)
                    foreach (string n in 목록)
                        if (string.Compare(n, 사용자이름, StringComparison.Ordinal) != 0) 새목록.Add(n);

                // After the first list, anyone new gets an entry line and anyone missing a leave
                // line, and only in an already existing 1:1 conversation.
                if (!접속자초기수신)
                {
                    // 입장/퇴장 문장 — 첫 수신 이후에만 표시
                    foreach (string n in 새목록.Where(n => !이전접속자.Contains(n))) 입퇴장표시(n, true);
                    foreach (string n in 이전접속자.Where(n => !새목록.Contains(n))) 입퇴장표시(n, false);
                }
                // From here on the new list is the baseline for the next comparison.
                접속자초기수신 = false;
                이전접속자.Clear();
                foreach (string n in 새목록) 이전접속자.Add(n);

                현재접속자 = 새목록;
                접속자수 = 새목록.Count;
                사이드바갱신();
            }));
        }

        /// 입장/퇴장은 해당 사용자와의 1:1 대화창에 시스템 문장만 (저장하지 않음)
        private void 입퇴장표시(string 이름, bool 입장)
        {
            대화 c;
            if (!대화들.TryGetValue(이름, out c)) return;   // 대화창이 없으면 생략
            채팅항목 it = new 채팅항목
            {
                종류 = 채팅항목종류.시스템,
                본문 = 이름 + " 님이 " + (입장 ? "입장했습니다" : "퇴장했습니다"),
                시스템색 = Theme.C.Info,
                시간 = DateTime.Now
            };
            // Passing null keeps these lines on screen only; they never reach the stored log.
            항목추가(c, it, null);
        }

        private void 네트워크_파일수신(object sender, FileMessage f)
        {
            // Whole-file delivery: the bytes are encrypted into chatlogs\<sender>\, and the item
            // shows the file as saved or failed.
            this.Invoke(new Action(() =>
            {
                대화 c = 대화확보(f.보낸이, null);

                string 저장경로 = "";
                bool 저장됨 = false;
                try
                {
                    string 기준 = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chatlogs"));
                    // The sender name becomes a folder. The resolved path must stay under
                    // chatlogs, so a name such as "..\x" resolving elsewhere throws and the save
                    // is marked failed.
                    string dir = Path.GetFullPath(Path.Combine(기준, f.보낸이));
                    if (!dir.StartsWith(기준.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("저장 위치가 chatlogs 폴더 밖입니다: " + f.보낸이);
                    Directory.CreateDirectory(dir);
                    // Only the last path part of the sent name is used, so directory parts in it
                    // cannot pick the target folder.
                    string 파일명 = Path.GetFileName(f.파일명);
                    // The saved name is a "yyyyMMdd_HHmmss_" timestamp plus the file name plus
                    // ".enc", so repeated files with the same name get separate files.
                    저장경로 = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + 파일명) + ".enc";
                    FileCrypto.EncryptBytesToFile(f.데이터, 저장경로);
                    저장됨 = true;
                }
                catch (Exception ex) { AppLog.오류("레거시 파일 저장(" + f.파일명 + ")", ex); }

                채팅항목 it = new 채팅항목
                {
                    종류 = IsImageExt(f.파일명) ? 채팅항목종류.이미지 : 채팅항목종류.파일,
                    내것 = false,
                    보낸이 = f.보낸이,
                    파일명 = Path.GetFileName(f.파일명),
                    파일경로 = 저장경로,
                    파일크기 = f.길이,
                    상태 = 저장됨 ? 파일상태.완료 : 파일상태.실패,
                    시간 = DateTime.Now
                };
                // Only a saved file is written to the log, in the "[이미지]/[파일] name 저장: path" form
                // that 라인해석 parses back.
                항목추가(c, it, 저장됨 ? "[" + (it.종류 == 채팅항목종류.이미지 ? "이미지" : "파일") + "] " + it.파일명 + " 저장: " + 저장경로 : null);
            }));
        }

        private void 네트워크_파일진행(object sender, FileTransferProgressEventArgs e)
        {
            this.Invoke(new Action(() =>
            {
                채팅항목 it;
                대화 c;

                // An ID not yet tracked starts a new item only for incoming transfers; untracked
                // outgoing progress is ignored here, since BeginSendWithProgress shows its own
                // item.
                if (!진행항목.TryGetValue(e.전송ID, out it))
                {
                    // 진행 중 항목 없음 — 새 수신 전송(그룹 방 수신도 대화창 표시)
                    if (!e.수신여부) return;
                    // Target conversation: the room name when the room key is known, else the peer
                    // name, or "상대" when the peer is empty. The conversation is fetched without
                    // group info, so an existing group keeps its group flag.
                    string 대상키 = string.IsNullOrEmpty(e.상대) ? "상대" : e.상대;
                    if (!string.IsNullOrEmpty(e.방키))
                    {
                        GroupInfo g;
                        if (그룹사전.TryGetValue(e.방키, out g)) 대상키 = g.방이름;
                    }
                    c = 대화확보(대상키, null);
                    it = new 채팅항목
                    {
                        종류 = IsImageExt(e.파일명) ? 채팅항목종류.이미지 : 채팅항목종류.파일,
                        내것 = false,
                        보낸이 = string.IsNullOrEmpty(e.상대) ? "" : e.상대,
                        파일명 = string.IsNullOrEmpty(e.파일명) ? "파일" : e.파일명,
                        파일크기 = e.총길이,
                        상태 = 파일상태.전송중,
                        전송ID = e.전송ID,
                        시간 = DateTime.Now
                    };
                    진행항목[e.전송ID] = it;
                    진행대화[e.전송ID] = c;
                    항목추가(c, it, null);
                }
                else
                {
                    진행대화.TryGetValue(e.전송ID, out c);
                }
                // Stops when the ID is tracked in 진행항목 but has no conversation entry.
                if (c == null) return;

                // A cancelled transfer is marked, repainted and untracked; nothing is written to
                // the log.
                if (e.취소됨)
                {
                    it.상태 = 파일상태.취소됨;
                    c.캔버스.갱신(it);
                    진행항목.Remove(e.전송ID);
                    진행대화.Remove(e.전송ID);
                    return;
                }

                // The progress fraction is current over total, for example 32768 of 65536 gives
                // 0.5; a zero or negative total shows 0.
                it.진행 = (e.총길이 > 0) ? (double)e.현재 / e.총길이 : 0.0;

                if (e.완료)
                {
                    it.상태 = 파일상태.완료;
                    if (!string.IsNullOrEmpty(e.저장경로)) it.파일경로 = e.저장경로;
                    c.캔버스.갱신(it);

                    // 수신 파일은 저장 경로가 있을 때 1회 기록
                    if (e.수신여부 && !string.IsNullOrEmpty(e.저장경로))
                    {
                        string 종류 = it.종류 == 채팅항목종류.이미지 ? "이미지" : "파일";
                        ChatStorage.SaveLine(c.이름, "[" + 종류 + "] " + it.파일명 + " 저장: " + e.저장경로);
                    }
                    진행항목.Remove(e.전송ID);
                    진행대화.Remove(e.전송ID);
                    return;
                }

                // Intermediate progress only repaints the canvas.
                c.캔버스.Invalidate();
            }));
        }

        private void 네트워크_연결끊김(object sender, EventArgs e)
        {
            // UI 스레드에서 처리
            BeginInvoke(new Action(() =>
            {
                // The service may report a disconnect more than once; only the first report shows
                // the dialog and closes the form.
                if (끊김처리됨) return;
                끊김처리됨 = true;
                연결됨상태 = false;
                상태바갱신();

                string 사유 = null;
                // The last connection error from the service is logged and shown when available;
                // otherwise the log says the session ended.
                try { 사유 = 네트워크 != null ? 네트워크.마지막연결오류 : null; }
                catch { }
                AppLog.오류("연결 끊김", "서버 " + 접속서버IP + ":" + 접속포트 +
                    (string.IsNullOrEmpty(사유) ? " — 세션 종료" : " — " + 사유));

                MessageBox.Show(this,
                    "서버(" + 접속서버IP + ":" + 접속포트 + ")에 접속할 수 없거나 연결이 끊어졌습니다." +
                    (string.IsNullOrEmpty(사유) ? "" : "\n\n사유: " + 사유) + "\n\n" +
                    "확인 사항:\n- 서버 PC 에서 프로그램이 '서버로 동작' 으로 실행 중인지\n" +
                    "- 서버 PC 방화벽 인바운드 TCP " + 접속포트 + " 허용 여부\n" +
                    "- 로그인 화면의 서버 IP·포트 입력값\n\n" +
                    "확인을 누르면 로그인 화면으로 돌아갑니다.",
                    "연결 끊김", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Closing with both flags set makes FormClosing do a full shutdown instead of
                // hiding to the tray, and marks the return to the login screen.
                로그인화면복귀요청 = true;
                실제종료요청 = true;
                Close();
            }));
        }

        // ===================== 송신 / 파일 =====================
        private void 메시지전송(대화 c, string 본문텍스트)
        {
            // Whitespace-only or null text is ignored. Groups use the room key and 1:1 chats the
            // conversation name as recipient; server and client modes call different send methods.
            // The item is then added locally as the user's own and stored with the "[나] " prefix.
            if (c == null) return;
            본문텍스트 = (본문텍스트 ?? "").Trim();
            if (본문텍스트.Length == 0) return;

            // A conversation flagged as group but without GroupInfo is sent as a 1:1 message to
            // its name.
            if (c.그룹 && c.정보 != null)
            {
                GroupChatMessage gm = new GroupChatMessage { 방키 = c.정보.방키, 보낸이 = 사용자이름, 내용 = 본문텍스트, 시간 = DateTime.Now };
                if (서버모드) 네트워크.SendGroupMessageFromServer(gm);
                else 네트워크.SendGroupMessage(gm);
            }
            else
            {
                ChatMessage 메시지 = new ChatMessage { 보낸이 = 사용자이름, 받는이 = c.이름, 내용 = 본문텍스트, 시간 = DateTime.Now };
                if (서버모드) 네트워크.SendFromServer(메시지);
                else 네트워크.Send(메시지);
            }

            채팅항목 it = new 채팅항목
            {
                종류 = 채팅항목종류.텍스트,
                내것 = true,
                보낸이 = 사용자이름,
                본문 = 본문텍스트,
                시간 = DateTime.Now
            };
            항목추가(c, it, "[나] " + 본문텍스트);
        }

        private void 파일보내기UI(대화 c)
        {
            if (c == null) return;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "보낼 파일 선택";
                // The dialog is owned by the conversation window when it is visible, so it opens
                // over that window instead of the main form.
                Form owner = (c.창 != null && c.창.Visible) ? c.창 : this;

                if (dlg.ShowDialog(owner) == DialogResult.OK)
                {
                    BeginSendWithProgress(c, dlg.FileName);
                }
            }
        }

        /// 항목 즉시 표시 + 실시간 진행률 스트리밍 전송
        private void BeginSendWithProgress(대화 c, string 파일경로)
        {
            // Shows the item at once as in progress, then streams the file on a ThreadPool thread.
            // UI changes after the send are marshalled back with Invoke. On success the line
            // "[나][이미지|파일] name 저장: original path" is stored; it points to the sender's
            // unencrypted original. A size that cannot be read shows as 0.
            string 파일명 = Path.GetFileName(파일경로);
            long 용량 = 0;
            try { 용량 = new FileInfo(파일경로).Length; } catch { }

            채팅항목 it = new 채팅항목
            {
                종류 = IsImageExt(파일명) ? 채팅항목종류.이미지 : 채팅항목종류.파일,
                내것 = true,
                보낸이 = 사용자이름,
                파일명 = 파일명,
                파일경로 = 파일경로,
                파일크기 = 용량,
                상태 = 파일상태.전송중,
                시간 = DateTime.Now
            };
            항목추가(c, it, null); // 저장은 전송 완료 시 "[나][종류] 파일명 저장: 원본경로"로 1회

            string 대상 = c.이름;
            // Group info is copied before queueing so the worker uses the room key the
            // conversation had when the send began.
            GroupInfo 그룹 = c.그룹 ? c.정보 : null;

            ThreadPool.QueueUserWorkItem(delegate (object _)
            {
                try
                {
                    if (그룹 != null)
                        네트워크.SendFileStreamWithRoomKey(대상, 파일경로, 파일명, 전송청크크기, 그룹.방키);
                    else
                        네트워크.SendFileStream(대상, 파일경로, 파일명, 전송청크크기);

                    try
                    {
                        // Exceptions from Invoke are swallowed, for example when the form is
                        // already closed when the send finishes.
                        this.Invoke(new Action(() =>
                        {
                            it.상태 = 파일상태.완료;
                            c.캔버스.갱신(it);
                            string 종류 = IsImageExt(파일명) ? "이미지" : "파일";
                            ChatStorage.SaveLine(대상, "[나][" + 종류 + "] " + 파일명 + " 저장: " + 파일경로);
                        }));
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    AppLog.오류("파일 전송(" + 파일명 + " → " + 대상 + ")", ex);
                    try
                    {
                        this.Invoke(new Action(() =>
                        {
                            it.상태 = 파일상태.실패;
                            c.캔버스.갱신(it);
                            // The exception's message is shown to the user, and the failure was
                            // already logged above.
                            MessageBox.Show(this, "파일 전송에 실패했습니다: " + 파일명 + "\n\n사유: " + ex.Message,
                                "파일 전송 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }));
                    }
                    catch { }
                }
            });
        }

        // ===================== 툴바 핸들러 =====================
        private void BtnGroup_Click(object sender, EventArgs e)
        {
            try
            {
                List<string> 후보 = new List<string>(현재접속자);
                // The local user is put first in the candidates so the group dialog can include
                // the creator.
                if (!후보.Contains(사용자이름)) 후보.Insert(0, 사용자이름);

                using (GroupCreateForm dlg = new GroupCreateForm(후보, 사용자이름))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    GroupCreateRequest req = new GroupCreateRequest { 요청자 = 사용자이름, 방이름 = dlg.방이름, 참여자 = dlg.선택사용자들 };
                    // Servers create the room directly; clients send a request and the room
                    // appears when the service raises 그룹생성알림.
                    if (서버모드) 네트워크.CreateGroupFromServer(req);
                    else 네트워크.SendGroupCreate(req);
                }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            // Opened without a modal loop, so several search windows can be open; each one's open
            // request finds group info by name.
            SearchForm sf = new SearchForm();
            sf.대화열기요청 += (이름2) => { 대화열기(이름2, 그룹찾기(이름2), true); };
            sf.Show(this);
        }

        /// 메모 개수를 버튼 텍스트에 반영 ("메모장" / "메모장 (3)")
        private void 메모버튼갱신()
        {
            try
            {
                // The count comes from the full memo store each time; any failure falls back to
                // the plain caption.
                int 개수 = MemoStore.Load().Count;
                버튼메모.Text = 개수 > 0 ? ("메모장 (" + 개수 + ")") : "메모장";
                버튼메모.Invalidate();
            }
            catch { 버튼메모.Text = "메모장"; }
        }

        /// <summary>
        /// The conversation is removed from 대화들 before its window closes. 강제종료 is set before Close,
        /// and the window is disposed. Reopening builds a fresh conversation and reloads history
        /// from storage.
        /// </summary>
        private void 대화닫기(string 이름)
        {
            대화 c;
            if (!대화들.TryGetValue(이름, out c)) return;
            대화들.Remove(이름);
            try
            {
                if (c.창 != null) { c.창.강제종료 = true; c.창.Close(); c.창.Dispose(); }
            }
            catch { }
        }

        private void btnMemo_Click(object sender, EventArgs e)
        {
            using (MemoForm mf = new MemoForm())
            {
                mf.ShowDialog(this);
            }
            메모버튼갱신();
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            string 새이름 = null;
            List<string> 로그삭제됨 = null;

            using (SettingsForm sf = new SettingsForm(사용자이름, 서버모드))
            {
                sf.ShowDialog(this);
                // The dialog's results are read before it is disposed; the server logging switch
                // is applied only in server mode.
                새이름 = sf.이름변경요청;
                로그삭제됨 = sf.로그삭제된상대;
                if (서버모드 && 네트워크 != null) 네트워크.서버전체대화저장 = sf.서버전체대화저장;
            }

            // 로그 삭제된 상대: 열린 대화창 닫기 — 같은 대화창을 다시 열면 메모리에 남은 기록 재저장
            if (로그삭제됨 != null)
            {
                foreach (string 이름2 in 로그삭제됨)
                {
                    대화 c;
                    // Only 1:1 conversations whose logs were deleted are closed; group
                    // conversations stay open.
                    if (대화들.TryGetValue(이름2, out c) && !c.그룹) 대화닫기(이름2);
                }
            }

            // 설정(프로필) 저장 직후 즉시 반영 — 사이드바·대화 아바타
            내아바타로드();
            사이드바.Invalidate();
            foreach (var kv in 대화들) kv.Value.캔버스.Invalidate();

            // 이름 변경 요청 처리
            if (!string.IsNullOrWhiteSpace(새이름) && 새이름 != 사용자이름)
            {
                if (서버모드)
                {
                    // In server mode the rename is applied locally and an error string or null
                    // comes back right away.
                    string err = 네트워크.RenameSelf(새이름);   // 서버: 결과 즉시 반환
                    if (err != null)
                    {
                        MessageBox.Show(this, "이름을 변경할 수 없습니다.\n\n사유: " + err, "이름 변경",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    // Clients only send the request; the change arrives later through 이름변경수신, and
                    // a refusal through 이름변경거부.
                    네트워크.RequestRename(새이름);             // 사용자: 서버 응답 대기 (거부는 콜백에서 알림)
                }
            }
        }

        // ===================== 키 =====================
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey catches Ctrl+F anywhere in the main form, even when a child control
            // has focus.
            if (keyData == (Keys.Control | Keys.F))
            {
                btnSearch_Click(this, EventArgs.Empty);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // X 버튼: 트레이로 숨김(종료 아님). 트레이 메뉴 '종료'는 정상 종료 경로
            if (!실제종료요청 && e.CloseReason == CloseReason.UserClosing)
            {
                // A user-initiated close without 실제종료요청 is cancelled: the window is hidden from
                // screen and taskbar, and a toast tells the user it keeps running; clicking the
                // toast restores it.
                e.Cancel = true;
                ShowInTaskbar = false;
                Hide();
                ToastForm.표시("SmartSecurityChat", "트레이에서 계속 실행 중입니다. 알림을 클릭하면 돌아옵니다.", () => 복원());
                return;
            }

            // The static theme event is unsubscribed first, so later theme changes no longer call
            // into this closing form.
            Theme.변경됨 -= 테마반영;
            foreach (var kv in 대화들)
            {
                try
                {
                    // Every conversation window is force-closed and disposed.
                    if (kv.Value.창 != null) { kv.Value.창.강제종료 = true; kv.Value.창.Close(); kv.Value.창.Dispose(); }
                }
                catch { }
            }

            if (네트워크 != null)
            {
                // The network service is stopped, and a failure there is only logged.
                try { 네트워크.Stop(); }
                catch (Exception ex) { AppLog.오류("", ex); }
            }

            if (트레이아이콘 != null)
            {
                // The tray icon is hidden before disposal so it is removed from the notification
                // area right away.
                트레이아이콘.Visible = false;
                트레이아이콘.Dispose();
            }

            // 온디맨드 복호화 임시 디렉터리 정리
            FileCrypto.CleanupTemp();
        }

        private void 복원()
        {
            // Undoes the tray hide: shows the form, puts it back on the taskbar, restores it from
            // minimized and brings it to the front.
            Show();
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }
    }
}
