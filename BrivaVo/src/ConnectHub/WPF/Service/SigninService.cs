/*
 * The embedded browser MSAL shows the sign-in service's pages in (its ICustomWebUi): a modal window
 * with a WebView2, owned by the caller's window, that opens the authorization page and returns the
 * address the service redirects to once navigation reaches the redirect URI. Closing the window
 * cancels the sign-in. The account manager picks the page (sign-in or sign-up policy).
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrivaVo.ConnectHub.WPF.Service
{
    public class SigninService
    {
        public class EmbeddedBrowserWebUi : ICustomWebUi
        {
            private readonly Window _owner;
            private readonly string _title;
            private readonly int _width;
            private readonly int _height;
            private readonly WindowStartupLocation _location;

            public EmbeddedBrowserWebUi(Window owner, string title, int width, int height, WindowStartupLocation location)
            {
                _owner = owner;
                _title = title;
                _width = width;
                _height = height;
                _location = location;
            }

            public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
            {
                return await _owner.Dispatcher.InvokeAsync(() => ShowBrowser(authorizationUri, redirectUri, cancellationToken));
            }

            /// <summary>
            /// Runs on the owner's UI thread and returns when the window has closed.
            /// </summary>
            private Uri ShowBrowser(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
            {
                Uri? result = null;
                var browser = new WebView2();
                var window = new Window { Owner = _owner, Title = _title, Width = _width, Height = _height, WindowStartupLocation = _location, Content = browser };
                var redirect = redirectUri.GetLeftPart(UriPartial.Path).TrimEnd('/');

                // The service's redirect carries the authorization code; it is not loaded.
                browser.NavigationStarting += (s, e) =>
                {
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
                        string.Equals(uri.GetLeftPart(UriPartial.Path).TrimEnd('/'), redirect, StringComparison.OrdinalIgnoreCase))
                    {
                        result = uri;
                        e.Cancel = true;
                        window.Close();
                    }
                };
                window.Loaded += async (s, e) =>
                {
                    try
                    {
                        // The same user data folder as the licence page's browser.
                        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "webview2cache"));
                        await browser.EnsureCoreWebView2Async(env);
                        browser.CoreWebView2.Navigate(authorizationUri.AbsoluteUri);
                    }
                    catch (Exception)
                    {
                        // No WebView2 runtime or no usable folder: the sign-in ends as cancelled.
                        window.Close();
                    }
                };
                using (cancellationToken.Register(() => window.Dispatcher.BeginInvoke(() => { if (window.IsVisible) window.Close(); })))
                {
                    window.ShowDialog();
                }
                browser.Dispose();

                cancellationToken.ThrowIfCancellationRequested();
                return result ?? throw new MsalClientException(MsalError.AuthenticationCanceledError, "The sign-in window was closed.");
            }
        }
    }
}
