/*
 * Builds the four auth forms, each on its named element, and shows only the one the current sub
 * page asks for. Login is the default when no sub page is set. GetSubPageController maps a sub
 * page type to its controller and falls back to the email confirmation form for any type it does
 * not list.
 */
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Auths;

namespace Pages.Auth
{
    /// <summary>Signing in: the log-in, sign-up, email-confirmation and subscription forms, one at a time.</summary>
    public class AuthScreen : TuneScreen<AuthSubPage>
    {
        private LoginController _login;
        private SignupController _signup;
        private ConfirmEmailController _confirm;
        private SubscribeController _subscribe;

        public override TuneSitePage<AuthSubPage> SitePage => Tune.Sitemap.GetPage<AuthPage>();

        protected override void InflateUI()
        {
            _login = AddSubPage(new LoginController(Context, Q<VisualElement>("login")));
            _signup = AddSubPage(new SignupController(Context, Q<VisualElement>("signup")));
            _confirm = AddSubPage(new ConfirmEmailController(Context, Q<VisualElement>("confirmEmail")));
            _subscribe = AddSubPage(new SubscribeController(Context, Q<VisualElement>("subscribe")));
            // Visibility is applied as soon as the forms exist, so they do not all start shown.
            // While SubPage is null, login is the only form left visible.
            SetCurrentSubPageVisible(null);
        }

        /// <summary>The controller of the sub page <typeparamref name="T"/>.</summary>
        public TuneUiController GetSubPageController<T>() where T : AuthSubPage =>
            typeof(T) == typeof(LoginAuthPage) ? _login : typeof(T) == typeof(SignupAuthPage) ? _signup :
            typeof(T) == typeof(SubscribeAuthPage) ? _subscribe : _confirm;

        protected override void SetCurrentSubPageVisible(TuneDeepLink deepLink)
        {
            // Login also covers a null sub page. A sub page type that matches none of these four
            // hides every form.
            _login.IsVisible = SubPage is null or LoginAuthPage;
            _signup.IsVisible = SubPage is SignupAuthPage;
            _confirm.IsVisible = SubPage is ConfirmEmailAuthPage;
            _subscribe.IsVisible = SubPage is SubscribeAuthPage;
        }
    }
}
