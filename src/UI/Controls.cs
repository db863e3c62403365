using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartSecurityChat.UI
{
    /// <summary>채팅 말풍선 항목</summary>
    public class 채팅항목 {
        public 채팅항목종류 종류;
        public string 보낸이 = "";
        public string 본문 = "";
        public bool 내것;
        public DateTime 시간;
        public string 파일경로 = "";
        public string 파일명 = "";
        public long 파일크기;
        public 파일상태 상태 = 파일상태.완료;
        public double 진행;
        public string 전송ID = "";
        public Color 시스템색 = Color.Empty;
        internal int Y; internal int H;
        internal bool 헤더표시; internal bool 날짜구분;
        internal Rectangle 클릭영역;
        internal Image 썸네일; internal bool 썸네일시도;
    }
}
