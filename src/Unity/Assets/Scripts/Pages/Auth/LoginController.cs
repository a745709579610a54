using Cysharp.Threading.Tasks;
using IZ.Core.Auth.Args;
using IZ.Core.Contexts;
using Lib;
using Lib.UI;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;
using Veldetro.Core.Users;

namespace Pages.Auth
{
    /// <summary>Logs in with a username (or email) and password.</summary>
    public class LoginController : AuthFormController
    {
        private readonly TextField _username;
        private readonly TextField _password;

        public LoginController(IZContext context, VisualElement root) : base(context, root, "loginBtn", "loginError")
        {
            _username = Q<TextField>("username");
            _password = Q<TextField>("password");
            _password.isPasswordField = true;
        }

        protected override async UniTask<TuneUser> Send() =>
            (await Context.BeginRequest<AuthMutation>().Login(new LoginArgs { Username = _username.value, Password = _password.value }).Execute()).User;

        /// <summary>Fills and submits the form with credentials handed to the app at launch; false when the form is not
        /// on screen and enabled.</summary>
        public bool SubmitLaunchInput(SmokeLoginCredentials credentials)
        {
            if (!IsVisible || !Q<Button>("loginBtn").IsOnScreenAndEnabled())
                return false;
            _username.value = credentials.Username;
            _password.value = credentials.Password;
            Submit().Forget();
            return true;
        }
    }
}
