/*
 * Runs the synthesizers page, which shows one of four views in a single scroll view: a gallery,
 * one synth's detail view, a builder, or a note about the web sound editor. HandleDeepLink picks
 * the view from the link, and each view clears the scroll view and rebuilds it. The gallery pages
 * through shared synths using the cursor kept in _next. The builder keeps its edits in _builder
 * and redraws itself completely after each change. Preview synthesizers are cached by part index,
 * and they are disposed whenever the builder redraws and when the object is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lib.Behaviours;
using Cysharp.Threading.Tasks;
using Pages.SharedBehaviours;
using Veldetro.Client;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Synthesizers;
using Veldetro.Core.Users;
using Veldetro.Core.Users.Instruments;
using UnityEngine.UIElements;
using Synthesizer = Audio.Synths.Synthesizer;
using IZ.Core.Contexts;
using IZ.Core.Navigation;
using IZ.Core.Auth;
using UnityEngine;

namespace Pages.Synthesizers
{
    public class SynthesizersScreen : TuneScreen
    {
        /// <summary>
        /// Found in InflateUI, which must run before any view method touches it.
        /// </summary>
        private ScrollView _body;
        /// <summary>
        /// Holds only cards from the shared pages, not the Mine section, across every loaded page.
        /// More uses it to decide whether to show the empty-gallery message.
        /// </summary>
        private readonly List<SynthCard> _cards = new();
        /// <summary>
        /// The callbacks registered in ShowBuilder write to this field, not to the state they were
        /// built from. ShowBuilder stores its argument here first, so the callbacks always reach
        /// the current state.
        /// </summary>
        private SynthBuilderState _builder = new();
        /// <summary>
        /// ShowGallery resets this to null before the first request. After More has run, null means
        /// no "Show more" button is added.
        /// </summary>
        private string _next;

        // Built synth previews, disposed when the screen goes away.
        private readonly Dictionary<int, Synthesizer> _previews = new();

        public override TuneSitePage Page => Tune.Sitemap.GetPage<SynthesizersPage>();
        /// <summary>
        /// Builds a new client around Tune on every access. No client is cached.
        /// </summary>
        private SynthClient Requests => new SynthClient(Tune);

        protected override void InflateUI()
        {
            _body = Q<ScrollView>("synths");
        }

        public override async UniTask HandleDeepLink(TuneDeepLink link, bool isWebNav)
        {
            // The base handler runs before the view is chosen.
            await base.HandleDeepLink(link, isWebNav);
            var segment = link.GetPart(1); // synthesizers/{id}; synthesizers/new; synthesizers/sound-font-editor

            // Any classification other than the three handled below shows the gallery.
            switch (SynthesizersPage.Classify(segment))
            {
                case SynthesizersRoute.Builder:
                    // Always starts from a fresh state, so opening "new" drops any unsaved builder
                    // edits.
                    ShowBuilder(new SynthBuilderState());
                    break;
                case SynthesizersRoute.SoundFontEditor:
                    ShowSoundFontEditorNote();
                    break;
                case SynthesizersRoute.Synth:
                    await ShowSynth(segment, KeyFromHash(link.Hash));
                    break;
                default:
                    await ShowGallery();
                    break;
            }
        }

        /// <summary>Reads a private link's key from the URL hash, which is never sent to the server.</summary>
        public static string KeyFromHash(string hash)
        {
            // Worked cases: "key=ab%2Fc" returns "ab/c". "key=" is only 4 characters, so it
            // returns null. "Key=x" returns null because the prefix check is ordinal and
            // case-sensitive.
            if (hash == null || !hash.StartsWith("key=", StringComparison.Ordinal) || hash.Length <= 4)
            {
                return null;
            }

            return Uri.UnescapeDataString(hash.Substring(4));
        }

        private async UniTask ShowGallery()
        {
            _body.Clear();
            _body.Add(Title("Synthesizers"));
            _body.Add(Text("A synthesizer is one sound you play from the keyboard. Build your own from Calrotec's sounds, " +
                "split into up to 4 parts."));
            _body.Add(Action("Build a synthesizer", () => Tune.Navigator.OpenDeepLink(Page.GetTuneDeepLink("new"))));

            // The Mine section appears only for a real signed-in user. If its request fails, a
            // warning is logged and the shared gallery still loads below.
            if (Tune.Me.CurrentUser != null && ZRoles.IsRealUser(Tune.Me.CurrentUser.Role))
            {
                try
                {
                    var mine = await Requests.GetMySynths();
                    if (mine.Count > 0)
                    {
                        _body.Add(Heading("Mine"));
                        // Own synths carry the current username as owner, so their cards show a
                        // "by" line.
                        foreach (var synth in mine) _body.Add(Card(SynthCard.From(synth, Tune.Me.CurrentUser?.Username)));
                    }
                }
                catch (Exception e)
                {
                    ZContexts.Warning(Log, e, "[SYNTH] mine failed");
                }
            }

            _body.Add(Heading("Shared by learners"));
            // Starts paging over from the beginning each time the gallery is shown.
            _cards.Clear();
            _next = null;
            await More();
        }

        private async UniTask More()
        {
            try
            {
                var shared = await Requests.GetSynthGallery(_next);
                foreach (var synth in shared)
                {
                    var card = SynthCard.From(synth, null);
                    _cards.Add(card);
                    _body.Add(Card(card));
                }

                var last = shared.LastOrDefault();
                // A cursor is made only when the page is exactly GalleryPageSize long. It is
                // encoded from the last item's CreatedAt and Id. A shorter page means the end was
                // reached, so _next becomes null and no "Show more" button is added.
                _next = shared.Count == SynthRules.GalleryPageSize && last != null ? Veldetro.Core.Api.CreatedAtCursor.Encode(last.CreatedAt, last.Id) : null;
                // The button removes the last child, which is the button itself. The empty-gallery
                // message below needs _cards to be empty, which a page full of cards rules out.
                // The next page's cards are then appended where the button was.
                if (_next != null) _body.Add(Action("Show more", () => { _body.RemoveAt(_body.childCount - 1); More().Forget(); }));
                // _cards counts every page loaded so far, so this message can only follow an empty
                // first page.
                if (_cards.Count == 0) _body.Add(Text("Nobody has published a synthesizer yet. Build one and make it public to be the first."));
            }
            catch (Exception e)
            {
                // Cards from earlier pages stay, and the error text goes after them.
                _body.Add(Text("Could not load synthesizers. Try again."));
                ZContexts.Warning(Log, e, "[SYNTH] gallery failed");
            }
        }

        private VisualElement Card(SynthCard card)
        {
            // The link carries only the id and no key, so a link-only synth opened from a card is
            // read without a key.
            var element = new Button(() => Tune.Navigator.OpenDeepLink(Page.GetTuneDeepLink(card.Id)));
            element.AddToClassList("synth-card");
            element.Add(new Label(card.Name) { name = "name" });
            element.Add(new Label(card.Summary) { name = "summary" });
            // Gallery cards pass a null owner, so only Mine cards get this label.
            if (card.Owner != null) element.Add(new Label("by " + card.Owner) { name = "owner" });
            return element;
        }

        private async UniTask ShowSynth(string id, string key)
        {
            _body.Clear();
            InstrumentSynthesizer synth;
            try
            {
                // The key is null when the link had no usable hash.
                synth = await Requests.GetSynth(id, key);
            }
            catch (Exception e)
            {
                _body.Add(Title("Synthesizer"));
                _body.Add(Text("This synthesizer is private, was deleted, or the link is missing its key."));
                ZContexts.Information(Log, "[SYNTH] {id} not readable: {message}", id, e.Message);
                return;
            }

            var card = SynthCard.From(synth, null);
            _body.Add(Title(card.Name));
            _body.Add(Text(card.Summary));
            if (!string.IsNullOrEmpty(synth.Description)) _body.Add(Text(synth.Description));

            // A single status label is shared by the Use, Copy link and Delete callbacks. It is
            // added last so it sits below all the buttons.
            var status = Text("");
            // With no signed-in user this list is empty, and no Use buttons appear.
            var keyboards = Tune.Me.CurrentUser?.Instruments ?? new List<UserInstrument>();
            foreach (var instrument in keyboards)
            {
                // The key from the link is passed along so a synth reached through a private link
                // can still be put on an instrument.
                _body.Add(Action($"Use on {instrument.DisplayName}", () => Use(instrument, synth, key, status).Forget()));
            }

            // The null check stops a synth with no UserId from matching when there is also no
            // current user, since null == null would pass.
            if (synth.UserId != null && synth.UserId == Tune.Me.CurrentUser?.Id)
            {
                _body.Add(Text("Visibility: " + synth.Visibility));
                if (synth.Visibility != SynthVisibility.Private)
                {
                    // Link visibility puts the share key in the URL. Public visibility passes null
                    // and gets a keyless URL. The Private case never reaches this line.
                    var link = Tune.App.Url.TrimEnd('/') + SynthRules.ShareUrl(synth.Id, synth.Visibility == SynthVisibility.Link ? synth.ShareKey : null);
                    _body.Add(Text(link));
                    _body.Add(Action("Copy link", () => { GUIUtility.systemCopyBuffer = link; status.text = "Link copied."; }));
                }

                _body.Add(Action("Edit", () => OpenEditor(synth).Forget()));
                _body.Add(Action("Delete", () => Delete(synth, status).Forget()));
            }

            _body.Add(status);
        }

        private async UniTask Use(UserInstrument instrument, InstrumentSynthesizer synth, string key, Label status)
        {
            try
            {
                await Requests.UseOnInstrument(instrument.Id, synth.Id, key);
                // Refreshes the session so the user's instruments show the synth they now play.
                await Tune.RefreshSession();
                status.text = $"{instrument.DisplayName} now plays {synth.Name}.";
            }
            catch (Exception e)
            {
                status.text = "Could not change your keyboard: " + e.Message;
            }
        }

        private async UniTask Delete(InstrumentSynthesizer synth, Label status)
        {
            try
            {
                await Requests.DeleteSynth(synth.Id);
                await Tune.RefreshSession();
                // A link with no segment goes back to the gallery.
                Tune.Navigator.OpenDeepLink(Page.GetTuneDeepLink());
            }
            catch (Exception e)
            {
                status.text = "Could not delete: " + e.Message;
            }
        }

        private async UniTask OpenEditor(InstrumentSynthesizer synth)
        {
            // Load the sound file's bank so the editor keeps it.
            var soundFontId = synth.Sections.FirstOrDefault()?.SynthFile?.SoundFontId;
            // Only the first section's sound font id is looked up. If there is no id, the editor
            // gets a null sound font.
            var soundFont = soundFontId == null ? null : await Requests.GetSoundFont(soundFontId);

            // ToDictionary throws if two catalog files share an Id. The lookup passed to Edit
            // returns null for an id not in the catalog.
            var files = Catalog().ToDictionary(f => f.Id);
            ShowBuilder(SynthBuilderState.Edit(synth, soundFont, id => files.TryGetValue(id, out var f) ? f : null));
        }

        private List<InstrumentSynthFile> Catalog()
        {
            // Takes the first section's file from each cached public synth and drops entries with
            // no file or no WebId.
            return Tune.Me.SynthDefCache.PublicSynthesizers.Select(s => s.Sections.FirstOrDefault()?.SynthFile).Where(f => f?.WebId != null).Cast<InstrumentSynthFile>().ToList();
        }

        private void ShowBuilder(SynthBuilderState state)
        {
            _builder = state;
            // Parts may have been removed or reordered, so cached previews keyed by index are
            // thrown away on every redraw.
            DisposePreviews();
            _body.Clear();
            _body.Add(Title(state.SynthId == null ? "Build a synthesizer" : $"Edit {state.Name}"));

            var name = new TextField("Name") { value = state.Name, maxLength = SynthRules.MaxNameLength };
            name.RegisterValueChangedCallback(e => _builder.Name = e.newValue);
            _body.Add(name);

            var visibility = new DropdownField("Who can find it",
                new List<string> { "Only me", "Anyone with the link", "Everyone" }, (int)state.Visibility);
            visibility.RegisterValueChangedCallback(_ => _builder.Visibility = (SynthVisibility)visibility.index);
            _body.Add(visibility);

            // None is left out of the list. If the state's category isn't in the list, IndexOf
            // gives -1, and Math.Max shows the first entry without changing _builder.Category
            // until the user picks one.
            var categories = Enum.GetValues(typeof(InstrumentCategory)).Cast<InstrumentCategory>().Where(c => c != InstrumentCategory.None).ToList();
            var category = new DropdownField("Plays as",
                categories.Select(c => c.ToString()).ToList(),
                Math.Max(0, categories.IndexOf(state.Category)));
            category.RegisterValueChangedCallback(_ => _builder.Category = categories[category.index]);
            _body.Add(category);

            for (var i = 0; i < state.Parts.Count; i++)
            {
                _body.Add(PartRow(i));
            }

            if (state.CanAddPart)
            {
                var catalog = Catalog();
                // A starting index of -1 leaves nothing selected.
                var add = new DropdownField("Add a sound", catalog.Select(f => $"{f.InstrumentCategory}: {f.Name}").ToList(), -1);
                add.RegisterValueChangedCallback(_ =>
                {
                    // Guards against a change that leaves no selection.
                    if (add.index < 0) return;
                    var file = catalog[add.index];
                    _builder.AddPart(file.Id, file.Name, file.WebId, true);
                    // A blank name takes the name of the first sound added.
                    if (string.IsNullOrWhiteSpace(_builder.Name)) _builder.Name = file.Name;
                    // Redraws so the new part's row appears, and the add dropdown disappears once
                    // CanAddPart turns false.
                    ShowBuilder(_builder);
                });
                _body.Add(add);
            }

            _body.Add(Text(state.Summary));
            _body.Add(Action("Make your own sound", () => Tune.Navigator.OpenWebPage("/synthesizers/sound-font-editor")));
            // The current problem is shown straight away, before any save is tried.
            var status = Text(state.Problem() ?? "");
            // Only real signed-in users get a Save button. Anyone else sees a sign-in hint
            // instead.
            if (Tune.Me.CurrentUser != null && ZRoles.IsRealUser(Tune.Me.CurrentUser.Role)) _body.Add(Action("Save", () => Save(status).Forget()));
            else _body.Add(Text("Sign in to save a synthesizer."));
            _body.Add(status);
        }

        private VisualElement PartRow(int index)
        {
            var part = _builder.Parts[index];
            var row = new VisualElement();
            row.AddToClassList("synth-part");
            row.Add(new Label($"{part.SourceName}  keys {part.KeyLow}–{part.KeyHigh}  transpose {part.Transpose}"));
            var controls = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap } };
            // Each button works out the new end from the part as it was drawn, then leaves the
            // change to the builder state.
            controls.Add(Action("Low −", () => Change(() => _builder.SetEnd(part, true, part.KeyLow - 1))));
            controls.Add(Action("Low +", () => Change(() => _builder.SetEnd(part, true, part.KeyLow + 1))));
            controls.Add(Action("High −", () => Change(() => _builder.SetEnd(part, false, part.KeyHigh - 1))));
            controls.Add(Action("High +", () => Change(() => _builder.SetEnd(part, false, part.KeyHigh + 1))));
            // An octave step moves the transpose by 12 semitones.
            controls.Add(Action("Octave −", () => Change(() => _builder.SetTranspose(part, part.Transpose - 12))));
            controls.Add(Action("Octave +", () => Change(() => _builder.SetTranspose(part, part.Transpose + 12))));
            controls.Add(Action("Preview", () => Preview(index).Forget()));
            // The captured index stays correct because Change redraws every row right after the
            // removal.
            controls.Add(Action("Remove", () => Change(() => _builder.Parts.RemoveAt(index))));
            row.Add(controls);
            return row;
        }

        private void Change(Action edit)
        {
            // The edit runs first, then the whole builder is redrawn from _builder, which also
            // disposes the previews.
            edit();
            ShowBuilder(_builder);
        }

        private async UniTask Preview(int index)
        {
            var part = _builder.Parts[index];
            // A part whose file isn't in the public catalog returns without a sound.
            var file = Catalog().FirstOrDefault(f => f.Id == part.SourceFileId);
            if (file == null) return;
            if (!_previews.TryGetValue(index, out var synthesizer))
            {
                var synth = new InstrumentSynthesizer { Id = "synth-preview-" + index, Name = part.SourceName, InstrumentCategory = file.InstrumentCategory };
                synth.Sections.Add(new InstrumentSynthSection { Id = synth.Id, SynthId = synth.Id, SynthFileId = file.Id, SynthFile = file });
                // Another press can run while this await is pending, which is why the cache is
                // checked again below.
                synthesizer = await Synthesizer.CreateSynth(Tune, synth.Id, synth, 1.0f);
                if (_previews.TryGetValue(index, out var made))     // an earlier press made one meanwhile
                {
                    synthesizer.Dispose();
                    synthesizer = made;
                }
                _previews[index] = synthesizer;
            }

            // Plays the middle of the part's range, shifted by its transpose and clamped to 0–127.
            // For example, keys 48–72 with transpose -12 give note 60 and pitch 48.
            var note = (part.KeyLow + part.KeyHigh) / 2;
            var pitch = Math.Max(0, Math.Min(127, note + part.Transpose));
            synthesizer.PressNote(pitch, 0, 100);
            // The note is held for 500 ms, then released.
            await UniTask.Delay(500);
            synthesizer.ReleaseNote(pitch, 0);
        }

        private void DisposePreviews()
        {
            foreach (var synthesizer in _previews.Values) synthesizer.Dispose();
            _previews.Clear();
        }

        private async UniTask Save(Label status)
        {
            // Validation runs before any request, so an invalid build never reaches the server.
            var problem = _builder.Problem();
            if (problem != null)
            {
                status.text = problem;
                return;
            }

            status.text = "Saving…";
            try
            {
                // The storage check runs only when the build doesn't just wrap a catalog file.
                // Saving stops only when the reply is exactly "Unavailable".
                if (!_builder.WrapsCatalogFile && await Requests.GetStorageStatus() == "Unavailable")
                {
                    status.text = "Sound storage is not configured on this server.";
                    return;
                }

                var saved = await Requests.SaveBuilt(_builder.ToSynthInput(), _builder.ToSoundFontInput(), _builder.WrapsCatalogFile);
                // On success it opens the saved synth's detail view by its returned id.
                Tune.Navigator.OpenDeepLink(Page.GetTuneDeepLink(saved.Id));
            }
            catch (Exception e)
            {
                status.text = "Could not save: " + e.Message;
            }
        }

        private void ShowSoundFontEditorNote()
        {
            _body.Clear();
            _body.Add(Title("Sound editor"));
            _body.Add(Text("The sound editor runs on calrotec.com: upload your own samples, place them on the keyboard and build a sound. The sounds you build appear here under Mine and play in every synthesizer."));
            _body.Add(Action("Open the sound editor", () => Tune.Navigator.OpenWebPage("/synthesizers/sound-font-editor")));
            _body.Add(Action("Build a synthesizer", () => OpenSegment("new")));
            // The web editor opens as soon as this view is shown, and the button above opens it
            // again.
            Tune.Navigator.OpenWebPage("/synthesizers/sound-font-editor");
        }

        private void OpenSegment(string segment)
        {
            // Gets the same page that Page returns and opens the given segment on it.
            var page = Tune.Sitemap.GetPage<SynthesizersPage>(); Tune.Navigator.OpenDeepLink(page.GetTuneDeepLink(segment));
        }

        private static Label Title(string text) { var e = new Label(text); e.AddToClassList("h3"); return e; }
        private static Label Heading(string text) { var e = new Label(text); e.AddToClassList("h4"); return e; }
        /// <summary>
        /// Body text turns on normal white-space so long text wraps inside the scroll view.
        /// </summary>
        private static Label Text(string text) { var e = new Label(text); e.AddToClassList("body"); e.style.whiteSpace = WhiteSpace.Normal; return e; }
        private static Button Action(string text, Action onClick) { var e = new Button(onClick) { text = text }; e.AddToClassList("btn"); return e; }

        /// <summary>
        /// Unity calls this when the object is destroyed, which frees any preview synthesizers
        /// still cached.
        /// </summary>
        private void OnDestroy()
        {
            DisposePreviews();
        }
    }
}
