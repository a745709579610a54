/*
 * Builds its own email field, button and message label on a fresh root element. On press it sends
 * a download sign-up request with the typed email and, when a download offer is current, a return
 * path to that offer's page section. The message label then shows either the address the server
 * reports sending to or the error's message. Nothing else on the popup changes in either case.
 */
using System;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;
using Veldetro.Core.WebPages;

namespace Pages.Auth
{
    /// <summary>A free PDF for a musician without an account email: the email address asked, and a sign-up link (that
    /// leads back to the PDF) sent to it.</summary>
    public class DownloadSignupPopup : TuneUiController
    {
        private readonly TextField _email;
        private readonly Label _message;

        public DownloadSignupPopup(IZContext context) : base(context, new VisualElement())
        {
            _email = new TextField("Email") { name = "email" };
            var send = new Button { name = "requestBtn", text = "Email me the PDF" };
            _message = new Label { name = "signupMessage" };
            Root.Add(_email);
            Root.Add(send);
            Root.Add(_message);
            AddButtonCallback(send, () => Request().Forget());
        }

        private async UniTask Request()
        {
            var offer = Tune.CurrentDownloadOffer;
            try
            {
                // Next stays null when no offer is current. The offer is read before the request
                // starts, so an offer set while the request runs is not used.
                var sent = await Context.BeginRequest<AuthMutation>().RequestDownloadSignup(new DownloadSignupRequest
                {
                    Email = _email.value, Next = offer == null ? null : PdfOffer.ReturnPath(offer.PageId, offer.Offer.SectionId),
                }).Execute();
                _message.text = $"Check your email: the link was sent to {sent.Email}.";
            }
            catch (Exception e)
            {
                // A failure is also logged as a warning, and the email field keeps its text for
                // another attempt.
                _message.text = e.Message;
                ZContexts.Warning(Log, "[PDF] download sign-up refused: {why}", e.Message);
            }
        }
    }
}
