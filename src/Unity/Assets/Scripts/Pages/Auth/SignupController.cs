/*
 * Sends the email, username and password fields as a sign-up request and hands the user in the
 * reply to the base form. The base form then signs in and navigates, using the button and error
 * label names passed to it here.
 */
using Cysharp.Threading.Tasks;
using IZ.Core.Auth.Args;
using IZ.Core.Contexts;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;
using Veldetro.Core.Users;

namespace Pages.Auth
{
    /// <summary>Signs up with an email address, a username and a password.</summary>
    public class SignupController : AuthFormController
    {
        public SignupController(IZContext context, VisualElement root) : base(context, root, "signupBtn", "signupError")
        {
            // Masks the password field. The fields are looked up again on each Send, so their
            // values are read when the button is pressed.
            Q<TextField>("password").isPasswordField = true;
        }

        protected override async UniTask<TuneUser> Send() =>
            (await Context.BeginRequest<AuthMutation>().SignUp(new SignUpArgs
            {
                Email = Q<TextField>("email").value, Username = Q<TextField>("username").value, Password = Q<TextField>("password").value,
            }).Execute()).User;
    }
}
