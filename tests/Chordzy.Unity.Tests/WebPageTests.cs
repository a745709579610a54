/*
 * Drives a started app through the help page. One test checks the section order, table-of-contents
 * scrolling, links, headings, the chord diagram and the PDF action titles. Three others follow
 * what activating a PDF action does for a signed-out user, a confirmed user and a guest. xUnit
 * builds a new instance for every test, so each test gets its own StartedApp from the field and
 * has it disposed afterwards. The helpers find action buttons by their title label, read the
 * current toast texts, and reach the accounts service whose outbox records every mail the app
 * sends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrewedInk.MarkdownSupport;
using IZ.Core.Auth.Args;
using Pages.Auth;
using Pages.Help;
using Pages.Tools;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U9: the Help page through the start: its sections, and its PDF offers' flows.</summary>
public sealed class WebPageTests : IDisposable
{
    readonly StartedApp _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// First throws when no button carries that title, so a renamed or missing action fails the
    /// test here rather than at a later assertion.
    /// </summary>
    Button Action(string title) => _app.All<Button>().First(b => b.Q<Label>(className: "section-action-title")?.text == title);

    /// <summary>
    /// Takes a snapshot of the texts at the moment of the call, so callers wait with Until before
    /// they compare.
    /// </summary>
    string[] Toasts() => _app.All<Label>("toast").Select(t => t.text).ToArray();

    /// <summary>
    /// Resolved from the app's service container on every access, so it always reads the live
    /// outbox.
    /// </summary>
    TuneAuthenticator.Accounts Accounts => _app.Tune.GetRequiredService<TuneAuthenticator.Accounts>();

    [Fact]
    public void TheHelpPageShowsItsSections()
    {
        _app.Open("help");
        Assert.IsType<HelpScreen>(_app.Scene.Screens.CurrentScreen);
        var document = _app.Find<ScrollView>("document");
        // The actionTooltip child is filtered out because it sits among the sections but is not
        // one of them.
        Assert.Equal(["toc", "welcome", "first-song", "chords", "pdfs", "gear", "faq", "related"], document.Children().Select(s => s.name).Where(n => n != "actionTooltip"));
        var contents = _app.Find<VisualElement>("toc").Query<Label>(className: "toc-entry").ToList();
        Assert.Equal("Your first song", contents[0].text);
        // Clicking the last entry, the FAQ one, must scroll the document so the FAQ section's top
        // lines up with the document's top.
        contents.Last().SendEvent(new ClickEvent());
        Assert.Equal(_app.Find<VisualElement>("faq").worldBound.y, document.worldBound.y);
        Assert.Equal(["Tools"], _app.Find<VisualElement>("related").Query<LinkElement>().ToList().Select(l => l.text));
        var welcome = _app.Find<VisualElement>("welcome");
        // The welcome section keeps its heading element but hides it.
        Assert.Equal(DisplayStyle.None, welcome.Q<Label>("heading").resolvedStyle.display);
        Assert.Equal(["metronome", "questions"], welcome.Query<LinkElement>().ToList().Select(l => l.text));
        var chords = _app.Find<VisualElement>("chords");
        Assert.Equal("Reading chord diagrams", chords.Q<Label>("heading").text);
        Assert.Equal(["C4", "E4", "G4"], chords.Q<VisualElement>("diagramNotes").Children().Cast<Label>().Select(l => l.text));
        Assert.Equal("Root position: C, E and G.", chords.Q<Label>("diagramCaption").text);
        Assert.Equal(["CHORD CHART", "SCALE BOOK", "ASK US"], _app.Find<VisualElement>("pdfs").Q<VisualElement>("actions").Query<Label>(className: "section-action-title").ToList().Select(l => l.text));
        Assert.True(_app.Find<VisualElement>("faq").ClassListContains("page-faq"));

        // The button is found by its text, and the check reads the last URL the application was
        // asked to open.
        _app.Press("See the keyboard");
        Assert.Equal("https://example.com/keyboards/61", Application.OpenedUrls.Last());
        // The first welcome link is the metronome one, and it leads to the tools screen. The
        // switch is awaited with Until, not asserted straight after the click.
        welcome.Query<LinkElement>().First().SendEvent(new ClickEvent());
        StartedApp.Until(() => _app.Scene.Screens.CurrentScreen is ToolsScreen);
        _app.Open("help#faq");                                                  // a section, from another screen
        StartedApp.Until(() => _app.Find<VisualElement>("faq").worldBound.y == document.worldBound.y);
    }

    [Fact]
    public async Task APaidPdfSendsASignedOutMusicianToLogIn()
    {
        // The test logs out first, so the paid action is tried without a session.
        await _app.Tune.BeginRequest<AuthMutation>().Logout().Execute();
        _app.Open("help");
        // A submit event activates the action in the same way a click does.
        Action("SCALE BOOK").SendEvent(new NavigationSubmitEvent());
        StartedApp.Until(() => _app.Scene.Screens.CurrentScreen is AuthScreen);
        // The only response to a signed-out user is the move to the auth screen, with no toast.
        Assert.Empty(Toasts());
    }

    [Fact]
    public async Task AConfirmedMusiciansPaidPdfIsRequestedFromItsDownloadRoute()
    {
        await _app.Tune.BeginRequest<AuthMutation>().SignUp(new SignUpArgs { Email = "ann@example.org", Username = "ann", Password = "a long password" }).Execute();
        // The verification code is the secret of the last mail, the one sent at sign-up.
        await _app.Tune.BeginRequest<AuthMutation>().UserVerify(new VerifyUserCodeArgs { Email = "ann@example.org", Code = Accounts.Outbox.Last().Secret }).Execute();
        // Refreshing lets the app's session see the confirmed role before the help page opens.
        await _app.Tune.RefreshSession();
        _app.Open("help");
        Action("SCALE BOOK").SendEvent(new NavigationSubmitEvent());
        // The download answer arrives asynchronously, so the test waits for the first toast before
        // reading them all.
        StartedApp.Until(() => Toasts().Length > 0);
        Assert.Equal(["PDF download: That PDF could not be downloaded. Please try again."], Toasts());  // no server here
    }

    [Fact]
    public void AGuestGetsAFreePdfByEmailAndConfirmsAnEmailForAPaidOne()
    {
        _app.Open("help");
        // No sign-in happens in this test, so the free offer is taken as a guest.
        Action("CHORD CHART").SendEvent(new NavigationSubmitEvent());
        StartedApp.Until(() => _app.All<Label>("popupTitle").Any(t => t.text == "Request PDF"));
        _app.Find<TextField>("email").value = "guest@example.org";
        _app.Press("requestBtn");
        // The mail reaching the outbox is what shows the request went through, and its subject
        // carries the return path to the PDF section.
        StartedApp.Until(() => Accounts.Outbox.Any(m => m.To == "guest@example.org"));
        Assert.Equal("Your download: /help#pdfs", Accounts.Outbox.Last().Subject);
        // The request popup is closed before the paid offer is tried.
        _app.Press("closeBtn");

        Action("SCALE BOOK").SendEvent(new NavigationSubmitEvent());
        // For a guest, the paid offer routes to the email-confirmation page and also shows a
        // toast.
        StartedApp.Until(() => _app.Tune.Navigator.CurrentPage?.Path == "auth/confirm-email");
        Assert.Contains("Confirm your email: Confirm your email to download this PDF.", Toasts());
    }
}
