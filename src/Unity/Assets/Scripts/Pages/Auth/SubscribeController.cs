/*
 * The checkout button asks the server for a subscription checkout for the fixed plan, with a
 * return path to the account page. It then opens the returned address with Application.OpenURL.
 */
using System;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;

namespace Pages.Auth
{
    /// <summary>Subscribing: the plan's checkout page opens in the browser.</summary>
    public class SubscribeController : TuneUiController
    {
        public const string Plan = "student";
        private readonly Label _message;

        public SubscribeController(IZContext context, VisualElement root) : base(context, root)
        {
            _message = Q<Label>("subscribeMessage");
            AddButtonCallback(Q<Button>("checkoutBtn"), () => Checkout().Forget());
        }

        private async UniTask Checkout()
        {
            try
            {
                // The success text is set only after OpenURL has been called. A failed request
                // opens nothing, and the catch replaces the text with the formatted exception.
                Application.OpenURL(await Context.BeginRequest<AuthMutation>().SubscriptionCheckout(Plan, "/account/me").Execute());
                _message.text = "The checkout opened in your browser.";
            }
            catch (Exception e)
            {
                _message.text = FormatException(e);
            }
        }
    }
}
