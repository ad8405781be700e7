using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace TaldeTo.Host;

/// <summary>
/// 시작 시 업데이트 확인 — 라이선스 서버(license_server_url, 비어 있으면 확인하지 않음)의
/// /update/manifest.json (version, url, sha256) 이 이 어셈블리보다 새 버전이면 설치 파일을 받아
/// 해시를 확인한 뒤 실행하고 true. 그 밖의 경우와 모든 실패(stderr 에 남김)는 false 로 시작을 이어 간다.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<bool> TryUpdateAsync(SettingsStore settings)
    {
        var server = settings.Get("license_server_url", "").TrimEnd('/');
        if (server.Length == 0) return false;
        try
        {
            using var manifest = JsonDocument.Parse(await Http.GetStringAsync(server + "/update/manifest.json"));
            var m = manifest.RootElement;
            var offered = Version.Parse(m.GetProperty("version").GetString() ?? "0.0");
            var current = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
            if (offered <= current) return false;

            var installer = await Http.GetByteArrayAsync(m.GetProperty("url").GetString());
            var expected = (m.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
            var got = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
            if (got != expected)
            {
                Console.Error.WriteLine($"업데이트 {offered} 설치 파일의 해시가 맞지 않아 건너뜁니다");
                return false;
            }
            var path = Path.Combine(Path.GetTempPath(), $"TaldeTo-{offered}-setup.exe");
            await File.WriteAllBytesAsync(path, installer);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("업데이트 확인 실패: " + ex.Message);
            return false;
        }
    }
}
