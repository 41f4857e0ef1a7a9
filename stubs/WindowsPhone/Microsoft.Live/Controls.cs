// Stand-in for the Live SDK's sign-in button (Microsoft.Live.Controls): no account, no key; a tap signs in (a new session), the next tap signs out.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Live.Controls
{
    public enum BrandingType
    {
        Skydrive
    }

    public enum ButtonTextType
    {
        SignIn
    }

    public class SignInButton : Button
    {
        private LiveConnectSession session;

        public SignInButton()
        {
            Content = "Sign in";
            Tap += delegate(object sender, System.Windows.Input.GestureEventArgs e)
            {
                PerformClick();
            };
            Click += delegate(object sender, RoutedEventArgs e)
            {
                session = session == null ? new LiveConnectSession() : null;
                Content = session == null ? "Sign in" : "Sign out";
                SessionChanged?.Invoke(this, new LiveConnectSessionChangedEventArgs(session == null ? LiveConnectSessionStatus.NotConnected : LiveConnectSessionStatus.Connected, session, null));
            };
        }

        /// <summary>
        /// ClientId, Scopes and RedirectUri are never read in this stub, unlike the Live SDK
        /// button, which needs them to sign in.
        /// </summary>
        public string ClientId { get; set; }

        public string Scopes { get; set; }

        public BrandingType Branding { get; set; }

        public ButtonTextType TextType { get; set; }

        public string RedirectUri { get; set; }

        public event EventHandler<LiveConnectSessionChangedEventArgs> SessionChanged;
    }
}
