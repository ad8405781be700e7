/*
 * Shows the local web UI in a WebView2 control and gives it an access token through a script that
 * runs as each document is created, before the page's own scripts.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace TaldeTo.Host;
public partial class MainWindow : Window                  // WPF 창: WebView2 화면
{
    private readonly string _baseUrl;
    private readonly string _token;
    public MainWindow(string baseUrl, string token)
    {
        _baseUrl = baseUrl;
        _token = token;
        InitializeComponent();
        Loaded += OnLoaded;
    }
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "TaldeTo", "WebView2");
        // The browser profile is kept under LocalAppData, separate from the data root, so it stays
        // the same between builds.
        var env = await CoreWebView2Environment.CreateAsync(null, userData);
        await Web.EnsureCoreWebView2Async(env);
        // 모든 문서 생성 시 토큰 주입 — 로컬 API 와 같은 출처(origin)의 문서에만
        await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            $"if (location.origin === '{_baseUrl}') window.__TaldeTo_TOKEN__ = '{_token}';");
        Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        // Navigation starts only after the script is registered, so the first page already gets
        // the token.
        Web.Source = new Uri(_baseUrl);
    }
}
