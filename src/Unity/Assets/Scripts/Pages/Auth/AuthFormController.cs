using System;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Users;

namespace Pages.Auth
{
    /// <summary>A sign-in form: its button sends the form to the server; a session it gets back signs the musician in and
    /// returns to where the app was sent from (the start page when nowhere).</summary>
    public abstract class AuthFormController : TuneUiController
    {
        private readonly Label _error;

        protected AuthFormController(IZContext context, VisualElement root, string button, string error) : base(context, root)
        {
            _error = Q<Label>(error);
            AddButtonCallback(Q<Button>(button), () => Submit().Forget());
        }

        protected abstract UniTask<TuneUser> Send();

        protected async UniTask Submit()
        {
            _error.text = "";
            try
            {
                Tune.Me.CurrentUser = await Send();
            }
            catch (Exception e)
            {
                _error.text = e.Message;
                ZContexts.Warning(Log, "[AUTH] {form} refused: {why}", GetType().Name, e.Message);
                return;
            }
            var next = Tune.Preferences.AfterLoginReturnTo ?? TuneDeepLink.FromPath(Context, "");
            Tune.Preferences.AfterLoginReturnTo = null;
            Navigator.OpenDeepLink(next);
        }
    }
}
