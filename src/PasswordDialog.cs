/*
 * Collects a password in a dialog, optionally with a second field that must repeat it. The
 * constructor makes the window taller when that confirmation field is shown and places the buttons
 * relative to the final client size. Enter in either input and the OK button all run one
 * validation method. Escape and the cancel button close with Cancel. 비밀번호 is assigned only when
 * validation passes, just before DialogResult becomes OK, so callers should read it only after an
 * OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SmartSecurityChat.UI;

namespace SmartSecurityChat
{
    public class PasswordDialog : ChromeForm
    {
        public string 비밀번호 { get; private set; }
        readonly bool 확인모드;
        readonly string 안내문;
        readonly InputBox 입력 = new InputBox();
        readonly InputBox 입력확인 = new InputBox();
        readonly FlatButton 버튼확인 = new FlatButton { Kind = ButtonKind.Primary };
        readonly FlatButton 버튼취소 = new FlatButton { Kind = ButtonKind.Secondary };

        public PasswordDialog(string 제목, string 안내, bool 재입력확인)
        {
            Text = 제목;
            안내문 = 안내;
            확인모드 = 재입력확인;
            크기조절가능 = false;
            최대화버튼표시 = false;
            // The extra height makes room for the confirmation input at 타이틀높이 + S(96). This must
            // run before the button layout below, which reads ClientSize.
            ClientSize = new Size(S(420), 재입력확인 ? S(250) : S(200));
            StartPosition = FormStartPosition.CenterParent;

            int L = S(24);
            int W = S(372);
            입력.플레이스홀더 = "비밀번호";
            입력.Inner.UseSystemPasswordChar = true;
            입력.SetBounds(L, 타이틀높이 + S(52), W, S(36));

            입력확인.플레이스홀더 = "비밀번호 확인";
            입력확인.Inner.UseSystemPasswordChar = true;
            입력확인.Visible = 재입력확인;
            입력확인.SetBounds(L, 타이틀높이 + S(96), W, S(36));

            // Buttons are placed from the bottom-right of ClientSize. The offsets 184 and 100
            // differ by 84, which is the 76 button width plus an 8 gap between cancel and OK.
            int 버튼y = ClientSize.Height - S(52);
            버튼취소.Text = "취소";
            버튼취소.SetBounds(ClientSize.Width - S(184), 버튼y, S(76), S(36));
            버튼확인.Text = "확인";
            버튼확인.SetBounds(ClientSize.Width - S(100), 버튼y, S(76), S(36));

            버튼취소.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            버튼확인.Click += 확인;
            // Enter in either field runs the same validation as clicking OK.
            입력.Inner.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) 확인(s, e); };
            입력확인.Inner.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) 확인(s, e); };

            Controls.Add(입력);
            Controls.Add(입력확인);
            Controls.Add(버튼확인);
            Controls.Add(버튼취소);

            Paint += (s, e) =>
            {
                // The guide text is painted in the band above the first input, which starts at
                // 타이틀높이 + S(52).
                TextRenderer.DrawText(e.Graphics, 안내문, Theme.UI(9.5f), new Rectangle(L, 타이틀높이 + S(16), W, S(32)),
                    Theme.C.TextSub, TextFormatFlags.WordBreak);
            };
            // KeyPreview lets the form see Escape even while an input has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        }

        /// <summary>
        /// Any non-empty value passes outside confirmation mode. In confirmation mode, "abc" is
        /// rejected for length before the two fields are compared. Each failure shows a message and
        /// leaves the dialog open.
        /// </summary>
        void 확인(object sender, EventArgs e)
        {
            string 값 = 입력.Inner.Text;
            if (string.IsNullOrEmpty(값)) { MessageBox.Show(this, "비밀번호를 입력하세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (확인모드)
            {
                if (값.Length < 4) { MessageBox.Show(this, "비밀번호는 4자 이상으로 설정하세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (값 != 입력확인.Inner.Text) { MessageBox.Show(this, "두 비밀번호가 일치하지 않습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            비밀번호 = 값;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
