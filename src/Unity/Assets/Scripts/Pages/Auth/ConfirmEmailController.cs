/*
 * Sends the code typed into the code field, together with the signed-in user's email, as a
 * verification request. The base form wires the button, shows errors and navigates after success.
 */
using Cysharp.Threading.Tasks;
using IZ.Core.Auth.Args;
using IZ.Core.Contexts;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;
using Veldetro.Core.Users;

namespace Pages.Auth
{
    /// <summary>Confirms the signed-in musician's email address with the code emailed to it.</summary>
    public class ConfirmEmailController : AuthFormController
    {
        public ConfirmEmailController(IZContext context, VisualElement root) : base(context, root, "confirmBtn", "confirmError")
        {
        }

        /// <summary>
        /// With no signed-in user the email sent is empty. The user in the reply becomes the
        /// current user through the base Submit.
        /// </summary>
        protected override async UniTask<TuneUser> Send() =>
            await Context.BeginRequest<AuthMutation>().UserVerify(new VerifyUserCodeArgs
            {
                Email = Tune.Me.CurrentUser?.Email ?? "", Code = Q<TextField>("code").value,
            }).Execute();
    }
}
