/*
 * Fixed version number and Korean summary captions for this installer release.
 */
namespace Dorvarix.Studio.Installer;

public static class StudioRelease
{
    public const string Version = "0.1.3";
    public const string ComponentSummary = "버전 0.1.3 · Windows x64 · 사용자별 설치";
    public const string CompletionSummary = "●  DORVARIX Studio 0.1.3 설치 완료";
}
