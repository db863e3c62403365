/*
 * Builds the settings dialog on top of ChromeForm. The constructor places and wires every control,
 * and the Paint handler draws the headings, the left column, the dividers and the profile preview
 * at offsets that must line up with those control positions. Results go back to the caller through
 * public members, not a dialog result: a requested new name, the server-wide storage flag, and the
 * peers removed in the log manager. The profile picture is a PNG beside the executable, and
 * upload, reset and startup all refresh it through 프로필로드. Backup and restore pass a user-chosen
 * password to BackupManager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using SmartSecurityChat.UI;

namespace SmartSecurityChat
{
    /// <summary>설정·계정·화면·데이터·정보</summary>
    public class SettingsForm : ChromeForm
    {
        /// <summary>
        /// Holds the name passed in, or an empty string when the caller passes null, so the
        /// unchanged-name check in the rename handler never compares against null.
        /// </summary>
        private readonly string 현재이름;
        /// <summary>
        /// When true, the form is taller, the server checkbox and the archive-folder button are
        /// visible, and the info section is painted lower.
        /// </summary>
        private readonly bool 서버모드;
        /// <summary>
        /// Set only by the rename handler just before Close, so it stays null when the dialog
        /// closes any other way.
        /// </summary>
        public string 이름변경요청 { get; private set; }
        /// <summary>
        /// Follows the checkbox live, whether or not Save is pressed. The constructor loads it from
        /// the stored config.
        /// </summary>
        public bool 서버전체대화저장 { get; private set; }
        /// <summary>
        /// Decoded picture for the painted preview. This form owns it: 프로필로드 replaces it and
        /// FormClosed disposes it.
        /// </summary>
        private Image 프로필미리보기;

        /// <summary>
        /// One fixed file beside the executable. Upload overwrites it and the reset button deletes
        /// it.
        /// </summary>
        private static string 프로필경로 { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profile.png"); } }

        private readonly FlatButton 버튼서버보관 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatCheck 서버저장체크 = new FlatCheck();
        private readonly InputBox 입력이름 = new InputBox();
        private readonly FlatButton 버튼이름변경 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatCheck 다크체크 = new FlatCheck();
        private readonly FlatButton 버튼사진업로드 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼사진제거 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼저장 = new FlatButton { Kind = ButtonKind.Primary };
        private readonly FlatButton 버튼닫기 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼로그폴더 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼데이터폴더 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼로그관리 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼백업 = new FlatButton { Kind = ButtonKind.Secondary };
        private readonly FlatButton 버튼복원 = new FlatButton { Kind = ButtonKind.Secondary };
        /// <summary>
        /// Appended to by every log-manager session opened from this dialog, for the caller to read
        /// after the dialog closes.
        /// </summary>
        public readonly List<string> 로그삭제된상대 = new List<string>();

        public SettingsForm(string 현재이름값 = null, bool 서버모드값 = false)
        {
            현재이름 = 현재이름값 ?? ""; 서버모드 = 서버모드값;
            Text = "설정"; 크기조절가능 = false; 최대화버튼표시 = false;
            // Server mode adds 88 scaled pixels of height for the extra checkbox row and its
            // caption. 그리기 pushes the info section down by the same amount.
            ClientSize = new Size(S(640), 서버모드값 ? S(812) : S(724));
            StartPosition = FormStartPosition.CenterParent;
            // Left edge of the content column, to the right of the painted 160-pixel column. It
            // must match 섹션x in 그리기.
            var x = S(200);
            버튼사진업로드.Text = "사진 업로드"; 버튼사진업로드.SetBounds(x + S(80), S(20) + 타이틀높이 + S(40), S(104), S(36));
            버튼사진업로드.Click += 사진업로드;
            버튼사진제거.Text = "기본으로"; 버튼사진제거.SetBounds(x + S(192), S(20) + 타이틀높이 + S(40), S(84), S(36));
            // After the delete, the reload leaves the preview null, so the gradient placeholder is
            // painted. A failed delete is logged and the reload still runs.
            버튼사진제거.Click += (s, e) => { try { if (File.Exists(프로필경로)) File.Delete(프로필경로); } catch (Exception ex) { AppLog.오류("", ex); } 프로필로드(); };
            입력이름.SetBounds(x, 타이틀높이 + S(172), S(180), S(36)); 입력이름.Inner.Text = 현재이름;
            버튼이름변경.Text = "이름 변경"; 버튼이름변경.SetBounds(x + S(188), 타이틀높이 + S(172), S(88), S(36));
            버튼이름변경.Click += (s, e) => {
                // Blank or unchanged input shows a notice and keeps the dialog open. Otherwise the
                // dialog closes at once, and the theme choice is not written to the config.
                var 새 = 입력이름.Inner.Text.Trim();
                if (string.IsNullOrWhiteSpace(새)) { MessageBox.Show(this, "이름을 입력하세요.", "이름 변경", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (새 == 현재이름) { MessageBox.Show(this, "현재 이름과 같습니다.", "이름 변경", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                이름변경요청 = 새; Close();
            };
            // Set before the handler is attached, so the initial value does not call Theme.Set.
            // Toggling applies the theme at once, but only Save persists it.
            다크체크.Text = "다크 테마 사용"; 다크체크.체크 = Theme.C.다크; 다크체크.SetBounds(x, 타이틀높이 + S(276), S(240), S(26));
            다크체크.체크변경 += (s, e) => Theme.Set(다크체크.체크);
            버튼데이터폴더.Text = "대화 데이터 폴더 열기"; 버튼데이터폴더.SetBounds(x, 타이틀높이 + S(378), S(170), S(36));
            버튼데이터폴더.Click += (s, e) => 폴더열기(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chatlogs"));
            버튼로그폴더.Text = "오류 로그 폴더 열기"; 버튼로그폴더.SetBounds(x + S(178), 타이틀높이 + S(378), S(160), S(36));
            버튼로그폴더.Click += (s, e) => 폴더열기(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"));
            버튼로그관리.Text = "대화 로그 관리·삭제"; 버튼로그관리.SetBounds(x, 타이틀높이 + S(422), S(180), S(36));
            // Copies the deleted-peer list out before the using block disposes the log manager.
            버튼로그관리.Click += (s, e) => { using (var lm = new LogManagerForm()) { lm.ShowDialog(this); 로그삭제된상대.AddRange(lm.삭제된상대); } };
            버튼백업.Text = "백업 파일 만들기"; 버튼백업.SetBounds(x + S(188), 타이틀높이 + S(422), S(150), S(36));
            버튼백업.Click += 백업클릭;
            버튼복원.Text = "백업에서 복원"; 버튼복원.SetBounds(x, 타이틀높이 + S(466), S(150), S(36));
            버튼복원.Click += 복원클릭;
            // Defaults to true, so a missing or unreadable config leaves server-wide saving on.
            // Any exception from loading is swallowed.
            서버전체대화저장 = true;
            try { 서버전체대화저장 = AppConfig.LoadOrDefault().서버전체대화저장; } catch { }
            서버저장체크.Text = "모든 사용자 대화를 이 서버 PC 에 저장";
            서버저장체크.체크 = 서버전체대화저장;
            // Created and added in both modes but shown only in server mode, so the Save handler
            // checks 서버모드 before writing this flag.
            서버저장체크.Visible = 서버모드;
            서버저장체크.SetBounds(x, 타이틀높이 + S(516), S(340), S(26));
            서버저장체크.체크변경 += (s, e) => 서버전체대화저장 = 서버저장체크.체크;
            버튼서버보관.Text = "서버 보관 로그 폴더 열기";
            버튼서버보관.Visible = 서버모드;
            버튼서버보관.SetBounds(x + S(188), 타이틀높이 + S(466), S(200), S(36));
            버튼서버보관.Click += (s, e) => 폴더열기(ChatStorage.서버보관경로);
            // Bottom-right buttons are positioned from ClientSize, which must already be set
            // above.
            버튼저장.Text = "저장"; 버튼저장.SetBounds(ClientSize.Width - S(92), ClientSize.Height - S(52), S(76), S(36));
            버튼닫기.Text = "닫기"; 버튼닫기.SetBounds(ClientSize.Width - S(176), ClientSize.Height - S(52), S(76), S(36));
            // Reloads the config, changes only the theme and, in server mode, the storage flag,
            // and writes it back. On failure the return skips Close, so the dialog stays open
            // after the warning.
            버튼저장.Click += (s, e) => { try { var c = AppConfig.LoadOrDefault(); c.다크테마 = 다크체크.체크; if (서버모드) c.서버전체대화저장 = 서버저장체크.체크; AppConfig.Save(c); } catch (Exception ex) { AppLog.오류("", ex); MessageBox.Show(this, "설정을 저장하지 못했습니다.\n\n사유: " + ex.Message, "설정", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; } Close(); };
            버튼닫기.Click += (s, e) => Close();
            Controls.Add(버튼사진업로드); Controls.Add(버튼사진제거);
            Controls.Add(입력이름); Controls.Add(버튼이름변경);
            Controls.Add(다크체크);
            Controls.Add(버튼데이터폴더); Controls.Add(버튼로그폴더);
            Controls.Add(버튼로그관리); Controls.Add(버튼백업); Controls.Add(버튼복원);
            Controls.Add(서버저장체크); Controls.Add(버튼서버보관);
            Controls.Add(버튼저장); Controls.Add(버튼닫기);
            // Runs after the controls exist. Its Invalidate makes the first paint show any saved
            // picture.
            프로필로드();
            FormClosed += (s, e) => { if (프로필미리보기 != null) { 프로필미리보기.Dispose(); 프로필미리보기 = null; } };
            Paint += 그리기;
            // KeyPreview lets Escape close the form even while a child control, such as the name
            // box, has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        private void 프로필로드()
        {
            try
            {
                // Disposes the previous preview first, so repeated reloads do not keep earlier
                // images alive.
                if (프로필미리보기 != null) { 프로필미리보기.Dispose(); 프로필미리보기 = null; }
                // The file is read fully and decoded from memory, so the PNG on disk stays
                // unlocked for upload and reset. The stream is left open because a GDI+ image
                // decoded from a stream needs that stream for its lifetime.
                if (File.Exists(프로필경로)) { var ms = new MemoryStream(File.ReadAllBytes(프로필경로)); 프로필미리보기 = Image.FromStream(ms); }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            // Repaints even after an error, so a null preview falls back to the placeholder.
            Invalidate();
        }

        private void 사진업로드(object sender, EventArgs e)
        {
            try
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "프로필 사진 선택"; dlg.Filter = "이미지 파일|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // The source image is disposed by the using block, which releases the chosen
                    // file once the crop is drawn.
                    using (var src = Image.FromFile(dlg.FileName))
                    {
                        // Center-square crop. For a 400x300 source, side is 300 and the rectangle
                        // is (50, 0, 300, 300), trimming 50 pixels from the left and right.
                        var side = Math.Min(src.Width, src.Height);
                        var r = new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side);
                        // Whatever the source size or format, the output is always a 96x96 PNG.
                        using (var sq = new Bitmap(96, 96))
                        using (var g = Graphics.FromImage(sq))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, new Rectangle(0, 0, 96, 96), r, GraphicsUnit.Pixel);
                            sq.Save(프로필경로, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
                // Shows the new picture in the preview. Any exception above skips this and shows a
                // warning with the reason instead.
                프로필로드();
                MessageBox.Show(this, "프로필 사진이 저장되었습니다.\n내 화면에는 즉시, 다른 사용자에게는 다음 접속부터 표시됩니다.", "프로필 사진", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { AppLog.오류("", ex); MessageBox.Show(this, "사진을 저장할 수 없습니다.\n\n사유: " + ex.Message, "프로필 사진", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // === 백업 / 복원 ===
        private void 백업클릭(object sender, EventArgs e)
        {
            // Yes selects the portable backup and No the local one. Cancel returns before the
            // password is asked.
            var 방식 = MessageBox.Show(this,
                "다른 PC 로 옮겨서 복원할 수 있는 이관용 백업을 만들까요?\n\n" +
                "[예] 다른 PC 이관용 — 어느 Windows 계정에서도 복원되도록 재암호화(권장, 시간이 더 걸림)\n" +
                "[아니오] 이 PC 전용 — 같은 Windows 계정에서만 복원(빠름)\n" +
                "[취소] 백업 안 함",
                "백업 방식", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (방식 == DialogResult.Cancel) return;
            bool 이관 = (방식 == DialogResult.Yes);
            // Cancelling the password prompt or the save dialog returns without creating any file.
            using (var pw = new PasswordDialog("백업 비밀번호", "백업 파일을 열 때 사용할 비밀번호를 정하세요. 분실 시 복원할 수 없습니다.", true))
            {
                if (pw.ShowDialog(this) != DialogResult.OK) return;
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "백업 파일 저장"; sfd.Filter = "SmartSecurityChat 백업|*.sscbak";
                    // The yyyyMMdd_HHmmss stamp makes default names sort by time and differ per
                    // second.
                    sfd.FileName = "SmartSecurityChat_" + (이관 ? "이관백업_" : "백업_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sscbak";
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // The two kinds use separate BackupManager entry points with the same
                        // password. Failures are logged and reported, not rethrown.
                        if (이관) BackupManager.CreatePortable(sfd.FileName, pw.비밀번호);
                        else BackupManager.Create(sfd.FileName, pw.비밀번호);
                        MessageBox.Show(this, (이관 ? "이관용 백업" : "백업") + " 파일을 만들었습니다.\n" + sfd.FileName
                            + (이관 ? "\n\n다른 PC 에서 [백업에서 복원] 으로 그대로 복원할 수 있습니다." : ""), "백업", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex) { AppLog.오류("", ex); MessageBox.Show(this, "백업에 실패했습니다.\n\n사유: " + ex.Message, "백업", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            }
        }

        private void 복원클릭(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "백업 파일 선택"; ofd.Filter = "SmartSecurityChat 백업|*.sscbak";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                using (var pw = new PasswordDialog("복원 비밀번호", "백업 파일의 비밀번호를 입력하세요.", false))
                {
                    if (pw.ShowDialog(this) != DialogResult.OK) return;
                    // The overwrite confirmation comes after the file and password are chosen.
                    // Declining here, or at any earlier step, leaves current data untouched.
                    if (MessageBox.Show(this, "복원하면 현재 대화·메모·설정이 백업 내용으로 덮어써집니다.\n⚠️ 이 작업은 되돌릴 수 없습니다.\n\n계속할까요?",
                        "복원", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    try
                    {
                        // Reads the backup kind before Restore runs, so the completion message can
                        // add the same-account note for local backups.
                        var 저장이관 = BackupManager.이관백업인가(ofd.FileName);
                        BackupManager.Restore(ofd.FileName, pw.비밀번호);
                        MessageBox.Show(this, "복원을 완료했습니다.\n변경 내용을 완전히 반영하려면 프로그램을 다시 시작하세요." + (저장이관 ? "" : "\n\n※ 이 백업은 '이 PC 전용' 이라, 대화·메모 내용은 백업을 만든 것과 같은 Windows 계정에서만 열립니다."), "복원", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex) { AppLog.오류("", ex); MessageBox.Show(this, "복원에 실패했습니다.\n\n사유: " + ex.Message, "복원", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            }
        }

        private void 폴더열기(string 경로)
        {
            // CreateDirectory lets the folder open before anything has been written to it, and
            // does nothing if the folder exists. UseShellExecute hands the path to the shell,
            // which opens it as a folder. Failures are only logged.
            try { Directory.CreateDirectory(경로); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(경로) { UseShellExecute = true }); }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        private void 그리기(object sender, PaintEventArgs e)
        {
            var g = e.Graphics; var P = Theme.C;
            // These offsets pair with the constructor's control positions: column 200 and each y
            // offset below the title bar must change together with the matching control.
            var 본문top = 타이틀높이; var 섹션x = S(200); var 콘텐츠끝 = ClientSize.Width - S(24);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The left 160-pixel strip is painted only. It shows one highlighted entry and one
            // entry in the disabled text color, and neither responds to clicks.
            using (var bb = new SolidBrush(P.Canvas)) g.FillRectangle(bb, 0, 본문top, S(160), ClientSize.Height - 본문top);
            using (var pen = new Pen(P.Border)) g.DrawLine(pen, S(160), 본문top, S(160), ClientSize.Height);
            using (var ab = new SolidBrush(P.Primary)) g.FillRectangle(ab, 0, 본문top + S(8), S(160), S(36));
            TextRenderer.DrawText(g, "일반", Theme.UI(9.75f, true), new Rectangle(S(16), 본문top + S(8), S(140), S(36)), Color.White, TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "🔒 알림 정책", Theme.UI(9.75f, false), new Rectangle(S(16), 본문top + S(44), S(140), S(36)), P.TextDisabled, TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "프로필 사진", Theme.UI(11.5f, true), new Point(섹션x, 본문top + S(20)), P.Text);
            var 프로필ring = new Rectangle(섹션x, 본문top + S(52), S(64), S(64));
            if (프로필미리보기 != null)
            {
                // Clips to the ring's ellipse so the square preview shows as a circle.
                // Graphics.Clip returns a copy, so the saved region is restored and then disposed.
                using (var pp = new System.Drawing.Drawing2D.GraphicsPath()) { pp.AddEllipse(프로필ring); var oldc = g.Clip; g.SetClip(pp); g.DrawImage(프로필미리보기, 프로필ring); g.Clip = oldc; oldc.Dispose(); }
            }
            else
            {
                // Without a picture, a circle filled with a diagonal Primary-to-Accent gradient
                // shows a question mark.
                using (var bb = new System.Drawing.Drawing2D.LinearGradientBrush(프로필ring, P.Primary, P.Accent, 135f)) g.FillEllipse(bb, 프로필ring);
                TextRenderer.DrawText(g, "?", Theme.UI(14f, true), 프로필ring, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            TextRenderer.DrawText(g, "사이드바·말풍선 아바타로 표시됩니다. 상대에게는 다음 접속부터 전달됩니다.", Theme.UI(9f), new Rectangle(섹션x, 본문top + S(126), 콘텐츠끝 - 섹션x, S(20)), P.TextSub);
            TextRenderer.DrawText(g, "표시 이름", Theme.UI(9f, true), new Point(섹션x, 본문top + S(152)), P.TextSub);
            TextRenderer.DrawText(g, "변경하면 서버 승인 후 모든 사용자 화면에 새 이름으로 표시됩니다.", Theme.UI(9f), new Point(섹션x, 본문top + S(214)), P.TextSub);
            using (var pen = new Pen(P.Border)) g.DrawLine(pen, 섹션x, 본문top + S(242), 콘텐츠끝, 본문top + S(242));
            TextRenderer.DrawText(g, "화면", Theme.UI(11.5f, true), new Point(섹션x, 본문top + S(252)), P.Text);
            TextRenderer.DrawText(g, "다크 테마는 즉시 적용되며, 저장하면 다음 실행에도 유지됩니다.", Theme.UI(9f), new Point(섹션x, 본문top + S(306)), P.TextSub);
            using (var pen = new Pen(P.Border)) g.DrawLine(pen, 섹션x, 본문top + S(338), 콘텐츠끝, 본문top + S(338));
            TextRenderer.DrawText(g, "데이터·로그", Theme.UI(11.5f, true), new Point(섹션x, 본문top + S(350)), P.Text);
            TextRenderer.DrawText(g, "백업은 대화·메모·설정을 비밀번호로 암호화한 단일 파일(.sscbak)로 만듭니다.", Theme.UI(9f), new Point(섹션x, 본문top + S(506)), P.TextSub);
            // Painted only in server mode, under the checkbox at 516.
            if (서버모드) TextRenderer.DrawText(g, "체크 시 모든 사용자 대화가 이 서버 PC 에 암호화 보관됩니다(serverlogs, DPAPI).", Theme.UI(9f), new Point(섹션x, 본문top + S(548)), P.TextSub);
            // Example: in server mode the info divider moves from 536 to 624 below the title bar,
            // below the server caption at 548.
            var 정보오프셋 = 서버모드 ? S(88) : 0;
            using (var pen = new Pen(P.Border)) g.DrawLine(pen, 섹션x, 본문top + S(536) + 정보오프셋, 콘텐츠끝, 본문top + S(536) + 정보오프셋);
            TextRenderer.DrawText(g, "정보", Theme.UI(11.5f, true), new Point(섹션x, 본문top + S(548) + 정보오프셋), P.Text);
            // The version shown comes from the assembly through Application.ProductVersion.
            TextRenderer.DrawText(g, "SmartSecurityChat v" + Application.ProductVersion, Theme.UI(9.75f), new Point(섹션x, 본문top + S(576) + 정보오프셋), P.Text);
            TextRenderer.DrawText(g, "TCP 네트워크 채팅 · 대화·파일 암호화 저장(DPAPI·AES-256)", Theme.UI(9f), new Point(섹션x, 본문top + S(598) + 정보오프셋), P.TextSub);
            TextRenderer.DrawText(g, "www.vendor.example/smartsecuritychat", Theme.Mono(9f), new Point(섹션x, 본문top + S(618) + 정보오프셋), P.Accent);
            TextRenderer.DrawText(g, "© 예제 개발팀", Theme.UI(9f), new Point(섹션x, 본문top + S(638) + 정보오프셋), P.TextSub);
        }
    }
}
