/*
 * Lists the current user's keyboards with the synthesizer each one plays. It also offers a button
 * for each connected MIDI device whose name matches no keyboard's display name. Pressing that
 * button sends an add-instrument mutation, refreshes the session and redraws the page. The
 * constructor subscribes to the instruments' Connected event and Dispose removes the handler; the
 * event redraws the page only while it is visible.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap.Account;
using Veldetro.Core.Synths;

namespace Pages.Account.HardwareSettings.Instruments
{
    /// <summary>The musician's keyboards with the synthesizer each plays, and the MIDI keyboards plugged in that can be
    /// added to them.</summary>
    public class InstrumentsSettingsController : AccountScreenSubPageController<InstrumentsAccountPage>
    {
        public InstrumentsSettingsController(AccountScreen screen, VisualElement root, int tabIdx = -1) : base(screen, root, tabIdx)
        {
            Tune.AudioVideo.Instruments.Connected += OnConnected;
        }

        private void OnConnected()
        {
            if (IsVisible) RenderData();
        }

        public override void Dispose()
        {
            Tune.AudioVideo.Instruments.Connected -= OnConnected;
            base.Dispose();
        }

        public override void RenderData()
        {
            base.RenderData();
            Root.Clear();
            // With no signed-in user the list is empty, so the page shows the no-keyboards line
            // and offers every connected device.
            var keyboards = Tune.Me.CurrentUser?.Instruments ?? new();
            Root.Add(new Label(keyboards.Count == 0 ? "You have no keyboards yet." : "Your keyboards"));
            foreach (var keyboard in keyboards)
                Root.Add(new Label(keyboard.DisplayName + " plays " + (keyboard.SynthId == null ? "no synthesizer"
                    : Context.Data.Find<InstrumentSynthesizer>(keyboard.SynthId)?.Name ?? keyboard.SynthId)));
            // A device is matched to a keyboard by name alone: a keyboard whose display name
            // equals the device's name hides that device's button.
            foreach (var device in Tune.AudioVideo.Instruments.ConnectedMidiDevices.Where(d => keyboards.All(k => k.DisplayName != d.Name)))
                Root.Add(new Button(() => Add(device.Name).Forget()) { text = "Add " + device.Name });
        }

        private async UniTask Add(string name)
        {
            // RenderData runs only after the session refresh, so the redraw reads the refreshed
            // instrument list. An exception from either await skips the redraw.
            await Tune.BeginRequest<SynthMutation>().AddInstrument(name).Execute();
            await Tune.RefreshSession();
            RenderData();
        }
    }
}
