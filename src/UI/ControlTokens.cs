/*
 * Declares three enums shared by UI code, with default member values.
 */
namespace SmartSecurityChat.UI
{
    public enum ButtonKind { Primary, Secondary, Danger, Ghost }

    public enum 채팅항목종류 { 텍스트, 이미지, 파일, 시스템 }

    public enum 파일상태 { 전송중, 완료, 실패, 취소됨 }
}
