/*
 * Runs the signed-in user's account card. When shown, it fetches recommendations and browser push
 * status, then builds an AccountCardModel from the current user and those picks. That model drives
 * the greeting, goal bar, freeze button, next recommendation, practice targets, achievements and
 * notification toggle. Async actions store any failure in _actionError and end with RenderData,
 * which shows that message instead of the recommendation reason. Practice target edits are
 * debounced, so only the newest change still current after 400 ms is sent.
 */
using Cysharp.Threading.Tasks;
using IZ.Core.Json;
using Lib.Behaviours;
using Lib.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Client;
using Veldetro.Core.Clients;
using Veldetro.Core.Engagement;
using Veldetro.Core.Notifications;
using Veldetro.Core.Sitemap.Account;
using Veldetro.Core.Sitemap.Auths;
using Veldetro.Core.Users;
using UnityEngine.UIElements;

namespace Pages.Account.UserSettings
{
    public class CurrentUserCardController : TuneUiController
    {
        private readonly Label _welcomeLbl, _todayLabel, _habitLabel, _nextReason;
        private readonly ProgressBar _goalBar;
        private readonly Button _nextBtn, _freezeBtn;
        private readonly VisualElement _realUser, _virtualUser;
        /// <summary>
        /// Recommendations from the last LoadNext, passed into the model on each render; emptied
        /// when loading fails.
        /// </summary>
        private readonly List<Recommendation> _picks = new();
        /// <summary>
        /// Derived in RenderData as the model's first Next entry; null hides the next button and
        /// makes OpenNext do nothing.
        /// </summary>
        private Recommendation _next;
        /// <summary>
        /// Last action failure; RenderData shows it instead of the recommendation reason until the
        /// next action clears it.
        /// </summary>
        private string _actionError;
        /// <summary>
        /// Null when the app settings are not TuneClientAppSettings; a blank key stops LoadPush
        /// before it checks browser support, so the push section stays hidden.
        /// </summary>
        private string VapidPublicKey => (Context.App.Settings as TuneClientAppSettings)?.VapidPublicKey;
        private bool _pushSupported, _pushSubscribed, _pushBusy;
        /// <summary>
        /// True only while SetTargets is sending. StepTarget and TargetsChanged ignore input then,
        /// but a change made during the 400 ms wait is still accepted and replaces the waiting one.
        /// </summary>
        private bool _targetsBusy;
        /// <summary>
        /// Clamped target values captured by the latest TargetsChanged; SetTargets sends whatever
        /// they hold when its delay ends.
        /// </summary>
        private uint _pendingMinutes, _pendingDays;
        /// <summary>
        /// Debounce counter: each change takes the next number, and a delayed SetTargets goes on
        /// only if its number is still the newest.
        /// </summary>
        private int _targetVersion;

        public CurrentUserCardController(IZ.Core.Contexts.IZContext context, VisualElement root) : base(context, root)
        {
            _welcomeLbl = Q<Label>("welcomeLbl");
            _todayLabel = Q<Label>("todayLbl");
            _habitLabel = Q<Label>("habitLbl");
            _goalBar = Q<ProgressBar>("goalBar");
            _nextBtn = Q<Button>("nextBtn");
            _nextReason = Q<Label>("nextReason");
            _freezeBtn = Q<Button>("freezeBtn");
            _realUser = Q<VisualElement>("realUser");
            _virtualUser = Q<VisualElement>("virtualUser");

            AddButtonCallback(Q<Button>("logoutBtn"), () => Tune.Logout().Forget());
            AddButtonCallback(Q<Button>("changePasswordBtn"), ChangePassword);
            AddButtonCallback(Q<Button>("signupBtn"), Signup);
            AddButtonCallback(Q<Button>("loginBtn"), Login);
            AddButtonCallback(Q<Button>("subscribeBtn"), Subscribe);
            AddButtonCallback(Q<Button>("settingsBtn"), Settings);
            var privacyChoices = Q<Button>("privacyChoicesBtn");
            privacyChoices.text = "<u>Privacy Options</u>";
            AddButtonCallback(privacyChoices, OpenPrivacyChoices);
            AddButtonCallback(Q<Button>("contactBtn"), Contact);
            AddButtonCallback(_nextBtn, OpenNext);
            AddButtonCallback(_freezeBtn, () => BuyFreeze().Forget());
            AddButtonCallback(Q<Button>("browserPushBtn"), () => TogglePush().Forget());
            Q<IntegerField>("targetMinutes").RegisterValueChangedCallback(_ => TargetsChanged());
            Q<IntegerField>("targetDays").RegisterValueChangedCallback(_ => TargetsChanged());
            AddButtonCallback(Q<Button>("minutesLess"), () => StepTarget("targetMinutes", -1));
            AddButtonCallback(Q<Button>("minutesMore"), () => StepTarget("targetMinutes", +1));
            AddButtonCallback(Q<Button>("daysLess"), () => StepTarget("targetDays", -1));
            AddButtonCallback(Q<Button>("daysMore"), () => StepTarget("targetDays", +1));
        }

        protected override void OnBecameVisible()
        {
            base.OnBecameVisible();
            LoadNext().Forget();
            LoadPush().Forget();
        }

        private async UniTask LoadPush()
        {
            if (string.IsNullOrWhiteSpace(VapidPublicKey)) return;
            try
            {
                // The browser side answers with the string true when push is available. Any other
                // answer, or an exception, marks push unsupported, and server status is fetched
                // only when push is supported.
                var supported = await BrowserPushInterop.Invoke("prepare", "");
                _pushSupported = supported == "true";
                if (_pushSupported)
                {
                    var status = await Requests.PushStatus();
                    _pushSubscribed = status.Subscribed;
                }
            }
            catch
            {
                _pushSupported = false;
            }

            // Rendering afterwards shows or hides the push section and sets the button text from
            // the fetched state.
            RenderData();
        }

        private async UniTask TogglePush()
        {
            // Ignored while a toggle is running or push is unsupported; the button also stays
            // disabled until the finally block.
            if (_pushBusy || !_pushSupported) return;
            _pushBusy = true;
            _actionError = null;
            Q<Button>("browserPushBtn").SetEnabled(false);
            try
            {
                if (_pushSubscribed)
                {
                    // Unsubscribing asks the server first, then the browser; the return still runs
                    // the finally block.
                    var status = await Requests.UnsubscribePush();
                    _pushSubscribed = status.Subscribed;
                    await BrowserPushInterop.Invoke("unsubscribe", "");
                    return;
                }

                // Subscribing goes the other way: the browser creates the registration, its JSON
                // result is deserialized, and a null result is turned into an error.
                var result = await BrowserPushInterop.Invoke("subscribe", VapidPublicKey ?? "");
                var registration = ZJson.DeserializeObject<BrowserPushRegistration>(Context, result)
                    ?? throw new InvalidOperationException("Browser notification registration failed.");
                try
                {
                    var status = await Requests.SubscribePush(registration);
                    _pushSubscribed = status.Subscribed;
                }
                catch
                {
                    // If the server rejects the registration, the browser subscription is removed
                    // again and the error is rethrown to the outer catch, so browser and server
                    // state stay matched.
                    await BrowserPushInterop.Invoke("unsubscribe", "");
                    throw;
                }
            }
            catch (Exception ex)
            {
                _actionError = FormatException(ex);
            }
            finally
            {
                _pushBusy = false;
                Q<Button>("browserPushBtn").SetEnabled(true);
                RenderData();
            }
        }

        private async UniTask LoadNext()
        {
            try
            {
                var result = await Requests.LoadNext();
                _picks.Clear();
                _picks.AddRange(result);
            }
            catch (Exception ex)
            {
                // On failure the picks are emptied, so the card shows no next recommendation.
                IZ.Core.Contexts.ZContexts.Warning(Log, ex, "[HOME] no recommendation");
                _picks.Clear();
                _next = null;
            }

            RenderData();
        }

        private void OpenNext()
        {
            if (_next == null) return;
            Navigator.OpenRecommendation(_next);
        }

        private async UniTask BuyFreeze()
        {
            _actionError = null;
            // Disabled while the purchase request runs, so another click can't start a second one.
            _freezeBtn.SetEnabled(false);
            try
            {
                await Requests.BuyFreeze();
            }
            catch (Exception ex)
            {
                _actionError = FormatException(ex);
            }
            finally
            {
                _freezeBtn.SetEnabled(true);
                RenderData();
            }
        }

        private void Contact() => Tune.AppFlow.Contact();

        private void ChangePassword()
            => Lib.BlazorBridge.OpenUrl(Context.App.Url + "/auth/change-password");

        private void OpenPrivacyChoices()
            => Tune.AppFlow.OpenPrivacyChoices();

        private void Settings()
        {
            Navigator.OpenPage<AccountPage, InstrumentsAccountPage>();
        }

        private void Subscribe()
        {
            Tune.Navigator.OpenPage<AuthPage, SubscribeAuthPage>();
        }

        private void Signup()
        {
            Navigator.OpenPage<AuthPage, SignupAuthPage>();
        }

        private void Login()
        {
            Navigator.OpenPage<AuthPage, LoginAuthPage>();
        }

        /// <summary>
        /// A new client is built on every access, bound to Tune.
        /// </summary>
        private AccountCardClient Requests => new(Tune);

        private void StepTarget(string name, int delta)
        {
            if (_targetsBusy) return;
            var field = Q<IntegerField>(name);
            // Negative results become 0 before clamping; for example, minutes at 0 with delta -1
            // gives 0, then ClampMinutes(0). Any name other than targetMinutes is clamped as days.
            var raw = (uint)Math.Max(0, field.value + delta);
            // Assigning value raises the change callback registered in the constructor when the
            // value differs, so steps go through TargetsChanged's debounce.
            field.value = (int)(name == "targetMinutes"
                ? PracticeTargets.ClampMinutes(raw)
                : PracticeTargets.ClampDays(raw));
        }

        private void TargetsChanged()
        {
            if (_targetsBusy) return;
            _pendingMinutes = PracticeTargets.ClampMinutes((uint)Math.Max(0, Q<IntegerField>("targetMinutes").value));
            _pendingDays = PracticeTargets.ClampDays((uint)Math.Max(0, Q<IntegerField>("targetDays").value));
            // Example: three changes within 400 ms take versions 1, 2 and 3. The first two delayed
            // calls see a newer version and return, and only version 3 sends, using the last
            // captured values.
            var version = ++_targetVersion;
            SetTargets(version).Forget();
        }

        private async UniTask SetTargets(int version)
        {
            await UniTask.Delay(400);
            if (version != _targetVersion) return;
            _targetsBusy = true;
            _actionError = null;
            // The fields stay disabled until the request ends; RenderData then rewrites them from
            // the user's stored targets.
            Q<IntegerField>("targetMinutes").SetEnabled(false);
            Q<IntegerField>("targetDays").SetEnabled(false);
            try
            {
                await Requests.SetTargets(_pendingMinutes, _pendingDays);
            }
            catch (Exception ex)
            {
                _actionError = FormatException(ex);
            }
            finally
            {
                _targetsBusy = false;
                Q<IntegerField>("targetMinutes").SetEnabled(true);
                Q<IntegerField>("targetDays").SetEnabled(true);
                RenderData();
            }
        }

        private async UniTask Share(UserAchievement achievement)
        {
            _actionError = null;
            try
            {
                // Asks the server for a share link for the achievement and opens it; failures show
                // in the reason label.
                Lib.BlazorBridge.OpenUrl((await Requests.Share(achievement.Id)).ShareUrl);
            }
            catch (Exception ex)
            {
                _actionError = FormatException(ex);
            }
            RenderData();
        }

        public override void RenderData()
        {
            base.RenderData();
            var user = Tune.Me.CurrentUser;
            // Without a user or stats nothing is updated, not even the push section or the error
            // text.
            if (user == null || user.Stats == null) return;
            var model = AccountCardModel.From(user, _picks, DateTime.UtcNow);
            VisualElements.SetDisplayHidden(Q<VisualElement>("browserPush"), !_pushSupported);
            Q<Button>("browserPushBtn").text = _pushSubscribed ? "Turn off notifications" : "Enable notifications";
            VisualElements.SetDisplayHidden(_realUser, model.IsVirtual);
            VisualElements.SetDisplayHidden(_virtualUser, !model.IsVirtual);
            _welcomeLbl.text = model.Greeting;
            _todayLabel.text = model.Today;
            _habitLabel.text = model.Habit;
            // A zero goal hides the bar; highValue is kept at least 1, so a target of 0 still
            // gives the bar a range of 0 to 1.
            VisualElements.SetDisplayHidden(_goalBar, model.GoalTarget == 0);
            _goalBar.highValue = Math.Max(1, model.GoalTarget);
            _goalBar.value = model.GoalMinutes;
            _goalBar.title = model.GoalTitle;
            VisualElements.SetDisplayHidden(_freezeBtn, !model.ShowFreeze);
            _next = model.Next.FirstOrDefault();
            VisualElements.SetDisplayHidden(_nextBtn, _next == null);
            _nextBtn.text = _next == null ? "" : "Next: " + _next.Title;
            // Error text takes precedence over the recommendation reason; if both are missing, the
            // label is empty.
            _nextReason.text = _actionError ?? _next?.Reason ?? "";
            // Set without notify so rendering doesn't trigger TargetsChanged and send the same
            // targets back.
            Q<IntegerField>("targetMinutes").SetValueWithoutNotify((int)model.Targets.MinutesPerDay);
            Q<IntegerField>("targetDays").SetValueWithoutNotify((int)model.Targets.DaysPerWeek);
            var achievements = Q<VisualElement>("achievements");
            // Achievements are rebuilt on each render: a title label, then a Share button per
            // entry, each capturing its own achievement.
            achievements.Clear();
            foreach (var a in model.Achievements)
            {
                achievements.Add(new Label(a.Title));
                achievements.Add(new Button(() => Share(a).Forget()) { text = "Share" });
            }
        }
    }
}
