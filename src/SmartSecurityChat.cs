/*
 * Defines two dialogs. The group-creation dialog lists user names in a custom-painted checkbox
 * list and returns a room name plus the checked names. The login dialog lays out name, server IP,
 * port and password fields, and fills them from AppConfig on Load. On confirm it validates the
 * fields, writes most of them back to the config, and exposes the name, password and server-mode
 * flag as properties. Both forms report success through DialogResult.OK, and the caller reads the
 * public properties after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Linq;
using SmartSecurityChat.UI;
namespace SmartSecurityChat
{
	/// <summary>
	/// Modal dialog that collects a room name and the checked participants. 방이름 and 선택사용자들 stay
	/// null unless 개설 succeeds with valid input.
	/// </summary>
	public class GroupCreateForm : ChromeForm
	{
        public string 방이름 { get; private set; }
        public List<string> 선택사용자들 { get; private set; }
        private string 내이름;

        private readonly InputBox 입력방이름 = new InputBox();
        private readonly 참여자리스트 리스트 = new 참여자리스트();
        private readonly FlatButton 버튼개설 = new FlatButton { Kind = ButtonKind.Primary };
        private readonly FlatButton 버튼취소 = new FlatButton { Kind = ButtonKind.Secondary };

        public GroupCreateForm(IEnumerable<string> 사용자목록, string 내이름값)
        {
            InitializeComponent();
            내이름 = 내이름값 ?? "";
            Text = "그룹방 개설";
            크기조절가능 = false;
            최대화버튼표시 = false;
            ClientSize = new Size(520, 420);
            StartPosition = FormStartPosition.CenterParent;

            var lbl1 = new Label { Text = "방 이름", Font = Theme.UI(9f, true), ForeColor = Theme.C.TextSub, BackColor = Color.Transparent,
                Bounds = new Rectangle(16, 타이틀높이 + 14, 200, 18) };
            입력방이름.SetBounds(16, 타이틀높이 + 34, 488, 36);
            입력방이름.플레이스홀더 = "예: 기술연구소";

            var lbl2 = new Label { Text = "참여자 (본인 포함 2명 이상)", Font = Theme.UI(9f, true), ForeColor = Theme.C.TextSub, BackColor = Color.Transparent,
                Bounds = new Rectangle(16, 타이틀높이 + 84, 300, 18) };
            리스트.SetBounds(16, 타이틀높이 + 104, 488, 190);

            // The candidate list is deduplicated and blank names are dropped. Own name is added at
            // the front if missing, and only that row starts checked. Example: input {"A","A","
            // ","B"} with own name "C" gives rows C (checked), A, B.
            var 유저들 = (사용자목록 ?? new string[0]).Distinct().Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (!유저들.Contains(내이름)) 유저들.Insert(0, 내이름);
            foreach (var u in 유저들) 리스트.항목추가(u, u == 내이름);

            버튼취소.Text = "취소"; 버튼취소.SetBounds(344, ClientSize.Height - 52, 76, 36);
            버튼개설.Text = "개설"; 버튼개설.SetBounds(428, ClientSize.Height - 52, 76, 36);

            // Cancel sets DialogResult explicitly so the caller can tell it apart from OK, which
            // only btnOK_Click sets.
            버튼취소.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            버튼개설.Click += btnOK_Click;

            Controls.Add(lbl1); Controls.Add(입력방이름);
            Controls.Add(lbl2); Controls.Add(리스트);
            Controls.Add(버튼취소); Controls.Add(버튼개설);
        }

        private void InitializeComponent()
        {
        }

        // 체크박스 + 스크롤 리스트
        private class 참여자리스트 : Control
        {
            /// <summary>
            /// 영역 is written by OnPaint and read by OnMouseClick, so clicks only hit rows that have
            /// been painted at least once.
            /// </summary>
            private class 행 { public string 이름; public bool 체크; public Rectangle 영역; }
            private readonly List<행> 행들 = new List<행>();
            /// <summary>
            /// Vertical pixel offset of the first row. It stays within 0..(rows×40 − Height)
            /// through OnMouseWheel.
            /// </summary>
            private int 스크롤 = 0;

            public 참여자리스트()
            {
                // Double buffering with full user painting avoids flicker, and ResizeRedraw
                // recomputes the row rectangles after a size change.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            }

            public void 항목추가(string 이름, bool 체크)
            {
                행들.Add(new 행 { 이름 = 이름, 체크 = 체크 });
                Invalidate();
            }

            /// <summary>
            /// Returns names in insertion order, so own name comes first when it is still checked.
            /// </summary>
            public List<string> 선택된항목() => 행들.Where(r => r.체크).Select(r => r.이름).ToList();

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                var p = Theme.C;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bg = new SolidBrush(p.Surface)) g.FillRectangle(bg, ClientRectangle);

                int 행높이 = 40;
                // Rows are laid out from −스크롤 downward. Rows scrolled above the top get negative y
                // and are clipped by the control bounds.
                int y = -스크롤;
                foreach (var r in 행들)
                {
                    r.영역 = new Rectangle(1, y, Width - 2, 행높이);
                    if (r.체크)
                    {
                        using (var br = new SolidBrush(p.RowSelected)) g.FillRectangle(br, r.영역);
                    }
                    // 체크박스
                    var rc = new Rectangle(12, y + 13, 15, 15);
                    using (var path = Theme.RoundRect(rc, 4))
                    {
                        using (var fill = new SolidBrush(r.체크 ? p.Primary : p.Surface)) g.FillPath(fill, path);
                        using (var pen = new Pen(r.체크 ? p.Primary : p.InputBorder)) g.DrawPath(pen, path);
                    }
                    if (r.체크)
                    {
                        using (var pen = new Pen(Color.White, 1.8f))
                        {
                            // Two strokes form the tick mark inside the box: a short one down to
                            // (6,11), then a long one up to (12,4).
                            g.DrawLine(pen, rc.X + 3, rc.Y + 8, rc.X + 6, rc.Y + 11);
                            g.DrawLine(pen, rc.X + 6, rc.Y + 11, rc.X + 12, rc.Y + 4);
                        }
                    }
                    TextRenderer.DrawText(g, r.이름, Theme.UI(9.75f, false), new Rectangle(38, y, Width - 50, 행높이), p.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    y += 행높이;
                }
                using (var bd = new Pen(p.InputBorder)) g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);
            }

            /// <summary>
            /// Toggles at most one row, the first whose last painted rectangle contains the click
            /// point, then repaints to show the new state.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e)
            {
                foreach (var r in 행들)
                    if (r.영역.Contains(e.Location)) { r.체크 = !r.체크; Invalidate(); break; }
                base.OnMouseClick(e);
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Example: 8 rows give 320 pixels in a 190-pixel control, so the maximum offset is
                // 130. An empty or short list gives 0, which disables scrolling.
                int 최대 = Math.Max(0, 행들.Count * 40 - Height);
                // Each wheel notch moves 80 pixels (two rows) regardless of delta size. A positive
                // delta scrolls up. Example: from 0, two downward notches give 80 and then 130
                // after clamping.
                스크롤 = Math.Max(0, Math.Min(최대, 스크롤 - Math.Sign(e.Delta) * 80));
                Invalidate();
                base.OnMouseWheel(e);
            }
        }

        /// <summary>
        /// Validates in order: a non-blank trimmed name, then at least two checked rows (own row
        /// counts only if still checked). On failure it keeps the dialog open, and only on success
        /// stores the results and closes with OK.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            string name = 입력방이름.Inner.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "그룹명을 입력하세요.", "확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                입력방이름.Inner.Focus(); return;
            }
            var sel = 리스트.선택된항목();
            if (sel.Count < 2)
            {
                MessageBox.Show(this, "최소 2명 이상 선택하세요 (본인 포함).", "확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            방이름 = name;
            선택사용자들 = sel;
            DialogResult = DialogResult.OK;
            Close();
        }
	}
    /// <summary>
    /// Login dialog whose result properties are set only by a successful btnLogin_Click. Choosing
    /// 서버로 동작 changes which fields apply and the hint texts.
    /// </summary>
    public class LoginForm : ChromeForm
    {
        public string 사용자이름 { get; private set; }
        public string 접속비밀번호 { get; private set; }
        public bool 서버모드 { get; private set; }

        private readonly InputBox 입력이름 = new InputBox();
        private readonly InputBox 입력접속비번 = new InputBox();
        private readonly InputBox 입력포트 = new InputBox();
        private readonly InputBox 입력서버IP = new InputBox();
        private readonly FlatCheck 체크서버 = new FlatCheck();
        private readonly Label 서버헬퍼 = new Label();
        private readonly FlatButton 버튼접속 = new FlatButton { Kind = ButtonKind.Primary };
        private readonly FlatButton 버튼저장 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly DoubleBufferedPanel 서버카드 = new DoubleBufferedPanel();

        public LoginForm()
        {
            InitializeComponent();
            Text = "SmartSecurityChat 로그인";
            크기조절가능 = false;
            최대화버튼표시 = false;
            // Sizes and offsets pass through S, and the layout below uses the same helper
            // throughout so controls stay aligned with one another.
            ClientSize = new Size(S(420), S(552));
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;

            int xL = S(32), w = S(356);
            // Fields start below the title area and the logo block drawn by 본문그리기, and each call
            // to 필드 returns the y for the next field.
            int y = 타이틀높이 + S(92);
            y = 필드(입력이름, "이름(*)", xL, y, w);
            y = 필드(입력서버IP, "서버 IP(*)", xL, y, w);
            입력서버IP.Inner.Font = Theme.Mono(10f);
            y = 필드(입력포트, "포트(*)", xL, y, w);
            y = 필드(입력접속비번, "서버 접속 비밀번호(*)", xL, y, w);
            입력접속비번.Inner.UseSystemPasswordChar = true;

            // 서버 카드
            서버카드.SetBounds(xL, y + S(4), w, S(52));
            서버카드.Paint += (s, e) =>
            {
                using (var path = Theme.RoundRect(new Rectangle(0, 0, 서버카드.Width - 1, 서버카드.Height - 1), 6))
                using (var br = new SolidBrush(Theme.C.Muted))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(br, path);
                }
            };
            체크서버.Text = "서버로 동작";
            체크서버.SetBounds(S(10), S(3), S(220), S(26));
            서버헬퍼.Text = "이 PC 가 채팅 서버가 됩니다";
            서버헬퍼.Font = Theme.UI(8.25f, false);
            서버헬퍼.BackColor = Color.Transparent;
            서버헬퍼.SetBounds(S(37), S(29), S(300), S(18));
            서버카드.Controls.Add(체크서버);
            서버카드.Controls.Add(서버헬퍼);
            Controls.Add(서버카드);
            체크서버.체크변경 += (s, e) => 서버모드반영();
            // Advances past the card gap, the card height of 52 and a 12-pixel margin so the
            // buttons sit below the card.
            y += S(4) + S(52) + S(12);

            // 버튼
            버튼접속.Text = "접속";
            // The connect button fills the row width minus the 96-pixel save button and an 8-pixel
            // gap.
            버튼접속.SetBounds(xL, y, w - S(104), S(36));
            버튼접속.Click += btnLogin_Click;
            버튼저장.Text = "설정 저장";
            버튼저장.SetBounds(xL + w - S(96), y, S(96), S(36));
            버튼저장.Click += btnSave_Click;
            Controls.Add(버튼접속); Controls.Add(버튼저장);

            // No AcceptButton is set. Enter triggers login only from the name and password boxes
            // through the KeyDown handlers, and SuppressKeyPress stops the key from reaching the
            // text box.
            AcceptButton = null;
            입력접속비번.Inner.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; btnLogin_Click(s, e); } };
            입력이름.Inner.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; btnLogin_Click(s, e); } };

            Load += LoginForm_Load;
            Paint += 본문그리기;
            테마적용();
            Theme.변경됨 += 테마적용;
            FormClosed += (s, e) => Theme.변경됨 -= 테마적용;   // 닫힌 로그인 창이 테마 변경을 계속 받지 않게
        }

        private void InitializeComponent()
        {
        }

        // ---------- 레이아웃 ----------
        private int 필드(InputBox 입력, string 라벨, int x, int y, int w)
        {
            var l = new Label { Text = 라벨, Font = Theme.UI(9f, true), BackColor = Color.Transparent, AutoSize = false,
                Bounds = new Rectangle(x, y, w, S(18)), Tag = "라벨" };
            Controls.Add(l);
            입력.SetBounds(x, y + S(18), w, S(36));
            Controls.Add(입력);
            return y + S(18) + S(36) + S(12);
        }

        /// <summary>
        /// Recolours the form and its top-level labels and inputs from the current palette. It runs
        /// once at construction and again on every Theme.변경됨 until the form closes. Exceptions are
        /// swallowed so a theme switch never interrupts the UI.
        /// </summary>
        private void 테마적용()
        {
            try
            {
                BackColor = Theme.C.Surface;
                foreach (Control c in Controls)
                {
                    if (c is Label l && Equals(l.Tag, "라벨")) l.ForeColor = Theme.C.TextSub;
                    if (c is InputBox ib) ib.적용();
                }
                서버헬퍼.ForeColor = Theme.C.TextSub;
                서버카드.BackColor = Theme.C.Muted;
                Invalidate(true);
            }
            catch { }
        }

        /// <summary>
        /// Paints the logo mark, a three-part wordmark, a subtitle and a footer directly on the
        /// form surface, so they follow the palette on every repaint.
        /// </summary>
        private void 본문그리기(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            var p = Theme.C;

            // 로고 마크 + SmartSecurityChat
            int cy = 타이틀높이 + S(22);
            int mk = S(44);
            Theme.DrawMark(g, new Rectangle(S(32), cy, mk, mk), p.Primary, Color.White, p.Accent);

            var 로고글꼴 = Theme.UI(15.5f, true);
            int tx = S(32) + mk + S(12);
            // Smart
            TextRenderer.DrawText(g, "Smart", 로고글꼴, new Point(tx, cy + S(6)), p.다크 ? Color.White : p.Titlebar);
            // TextRenderer measurements include side padding, so subtracting 4 from each width
            // keeps the three words visually joined.
            int w1 = TextRenderer.MeasureText("Smart", 로고글꼴).Width - S(4);
            // Security
            TextRenderer.DrawText(g, "Security", 로고글꼴, new Point(tx + w1, cy + S(6)), p.다크 ? p.Accent : p.Primary);
            int w2 = TextRenderer.MeasureText("Security", 로고글꼴).Width - S(4);
            // Chat
            TextRenderer.DrawText(g, "Chat", Theme.UI(15.5f, false), new Point(tx + w1 + w2, cy + S(6)), p.다크 ? Color.White : p.Titlebar);
            TextRenderer.DrawText(g, "TCP 네트워크 채팅", Theme.UI(9f, false), new Point(tx + S(2), cy + S(32)), p.TextSub);

            // 구분선 + 하단 푸터
            int fy = ClientSize.Height - S(38);
            using (var pen = new Pen(p.Border)) g.DrawLine(pen, S(32), fy, ClientSize.Width - S(32), fy);
            string ver = Application.ProductVersion.Split('.')[0] + "." + Application.ProductVersion.Split('.')[1];
            TextRenderer.DrawText(g, "v" + ver + " · 예시소프트 개발팀 · 대화·파일 암호화 저장",
                Theme.UI(8.25f, false), new Rectangle(S(32), fy + S(8), ClientSize.Width - S(64), S(24)),
                p.TextSub, TextFormatFlags.Default);
        }

        /// <summary>
        /// Keeps the IP field, helper text and password placeholder consistent with the checkbox.
        /// Only the inner text box is disabled in server mode, while the outer InputBox stays
        /// enabled.
        /// </summary>
        private void 서버모드반영()
        {
            입력서버IP.Inner.Enabled = !체크서버.체크;
            입력서버IP.Enabled = true;
            입력서버IP.Invalidate();
            서버헬퍼.Text = 체크서버.체크 ? "이 PC 가 채팅 서버가 됩니다" : "접속할 서버 PC 의 IP 를 입력하세요";
            입력접속비번.플레이스홀더 = 체크서버.체크 ? "클라이언트에게 알려줄 접속 비밀번호 설정" : "서버에 설정된 접속 비밀번호 입력";
            입력접속비번.Invalidate();
        }

        /// <summary>
        /// Fills the fields from the saved config and applies the saved theme. Any failure is
        /// logged and leaves the defaults in place.
        /// </summary>
        private void LoginForm_Load(object sender, EventArgs e)
        {
            try
            {
                var cfg = AppConfig.LoadOrDefault();
                if (cfg != null)
                {
                    입력이름.Inner.Text = cfg.이름;
                    // If decryption throws, the field is cleared instead of failing the whole
                    // load.
                    try { 입력접속비번.Inner.Text = CryptoUtil.DecryptString(cfg.접속암호문); }
                    catch (Exception ex)
                    {
                        AppLog.오류("", ex);
                        입력접속비번.Inner.Text = string.Empty;
                    }
                    체크서버.체크 = cfg.서버모드;
                    string savedip = (cfg.서버IP ?? "").Trim();
                    // An empty or loopback saved IP is replaced by NetUtil.내IP(), so the field
                    // shows a usable address for this PC.
                    if (savedip.Length == 0 || savedip == "127.0.0.1") savedip = NetUtil.내IP();
                    입력서버IP.Inner.Text = savedip;
                    입력포트.Inner.Text = cfg.포트.ToString();
                    Theme.Set(cfg.다크테마);
                    // Called after the fields are set so the hint texts and IP enablement match
                    // the loaded server mode.
                    서버모드반영();
                }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        /// <summary>
        /// Validates in order: name, password, then port (1..65535). Example: "0", "70000" or "abc"
        /// each stop the dialog on the port field.
        /// </summary>
        private void btnLogin_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(입력이름.Inner.Text))
            {
                MessageBox.Show(this, "이름을 입력하세요.", "확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                입력이름.Inner.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(입력접속비번.Inner.Text))
            {
                MessageBox.Show(this,
                    체크서버.체크 ? "서버 접속 비밀번호를 설정하세요. 클라이언트가 이 값을 입력해야 접속할 수 있습니다."
                                  : "서버 접속 비밀번호를 입력하세요. 서버에 설정된 값과 일치해야 접속됩니다.",
                    "확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                입력접속비번.Inner.Focus();
                return;
            }
            int port;
            if (!int.TryParse(입력포트.Inner.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                MessageBox.Show(this, "포트는 1~65535 숫자로 입력하세요.", "확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                입력포트.Inner.Focus();
                return;
            }
            try
            {
                // Saves the port, name, IP and mode but not the password. Only 설정 저장 stores the
                // encrypted password. A save failure is logged and the login still continues.
                AppConfig cfg = AppConfig.LoadOrDefault();
                cfg.포트 = port;
                cfg.이름 = 입력이름.Inner.Text.Trim();
                cfg.서버IP = 입력서버IP.Inner.Text.Trim();
                cfg.서버모드 = 체크서버.체크;
                AppConfig.Save(cfg);
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            사용자이름 = 입력이름.Inner.Text.Trim();
            접속비밀번호 = 입력접속비번.Inner.Text;
            서버모드 = 체크서버.체크;
            // No Close call is made here. Setting DialogResult closes the form when it is shown
            // modally.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Saves every field, including the encrypted password, without the checks login applies.
        /// Failures are reported to the user instead of being only logged.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                int port;
                int.TryParse(입력포트.Inner.Text.Trim(), out port);
                // A failed parse leaves port at 0, so both unparsable and out-of-range text fall
                // back to 5400.
                if (port < 1 || port > 65535) port = 5400;
                AppConfig cfg = AppConfig.LoadOrDefault();
                cfg.포트 = port;
                cfg.이름 = 입력이름.Inner.Text.Trim();
                cfg.접속암호문 = CryptoUtil.EncryptString(입력접속비번.Inner.Text);
                cfg.서버IP = 입력서버IP.Inner.Text.Trim();
                cfg.서버모드 = 체크서버.체크;
                AppConfig.Save(cfg);
                MessageBox.Show(this, "저장되었습니다.", "설정 저장", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppLog.오류("", ex);
                MessageBox.Show(this, "저장에 실패했습니다.\n" + ex.Message, "설정 저장", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
