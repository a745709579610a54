/*
 * Runs a four-question onboarding quiz for the signed-in user, then asks the server for a learning
 * path and shows it. OnboardingController keeps the current step and one chosen answer per
 * question, and rebuilds the choice buttons on each RenderData. After the last question, Start
 * sends the answers along with a request token and passes the returned path to ShowPath. Each
 * async step checks IsCurrent, so a disposed controller, or one built for a different user, stops
 * touching the UI. OnboardingScreen owns the controller and creates a new one when the current
 * user id changes.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Lib.UI;
using Veldetro.Core.Analytics;
using Veldetro.Core.Analytics.Events;
using Veldetro.Core.Engagement;
using Veldetro.Core.Lessons;
using Veldetro.Core.Sitemap;
using UnityEngine.UIElements;

namespace Pages.Home;

public class OnboardingController : TuneUiController {
    private readonly Label _progress, _question, _status;
    private readonly VisualElement _choices, _result;
    private readonly Button _back, _next;
    /// <summary>
    /// The slot index matches the question index. Start reads the goal from slot 0, level from 1,
    /// interest from 2 and device from 3.
    /// </summary>
    private readonly OnboardingAnswerChoice[] _answers = new OnboardingAnswerChoice[4];
    private int _step;
    private bool _busy, _disposed;
    private string? _startId;
    private OnboardingPath? _path;
    private OnboardingSource _source;
    private readonly string? _ownerUserId;
    /// <summary>
    /// False after Dispose, or when the signed-in user id differs from the one captured at
    /// construction. Two null ids compare equal, so a signed-out controller stays current while no
    /// one signs in.
    /// </summary>
    private bool IsCurrent => !_disposed && _ownerUserId == Tune.Me.CurrentUser?.Id;
    public void SetEntrySource(OnboardingSource source) {
        // Only takes effect before a request is in flight and before a path exists. A source that
        // is not an intent source falls back to Home.
        if (IsCurrent && !_busy && _path == null) _source = OnboardingPrompts.IsIntentSource( source ) ? source : OnboardingSource.Home;
    }
    public OnboardingController( IZContext context, VisualElement root, OnboardingSource source = OnboardingSource.Home ) : base( context, root )
    {
        // An unset source means the page was opened directly, which counts as
        // a conventional Home entry.
        _source = source == default ? OnboardingSource.Home : source;
        _ownerUserId = Tune.Me.CurrentUser?.Id;
        Q<Label>( "entry-title" ).text = "Start Learning Piano";
        Root.RegisterCallback<GeometryChangedEvent>( OnGeometry );
        _progress = Q<Label>( "progress" );
        _question = Q<Label>( "question" );
        _status = Q<Label>( "status" );
        _choices = Q<VisualElement>( "choices" );
        _result = Q<VisualElement>( "result" );
        _result.Clear();
        _back = Q<Button>( "back" );
        _next = Q<Button>( "next" );
        VisualElements.SetDisplayVisible( _choices, true );
        VisualElements.SetDisplayVisible( _next, true );
        _status.text = "";
        // Preselects the first choice of each question so Continue always has an answer to keep.
        // This needs at least four questions, each with at least one choice.
        for ( var i = 0; i < _answers.Length; i++ ) _answers[i] = OnboardingQuestions.All[i].Choices[0];
        AddButtonCallback( _back, () => {
            if ( !_busy && _step > 0 ) { _step--; RenderData(); }
        } );
        AddButtonCallback( _next, () => {
            if ( _busy ) return;
            // On the last question Continue submits. The _busy check keeps a second click from
            // starting another request while one is pending.
            if ( _step < OnboardingQuestions.All.Count - 1 ) { _step++; RenderData(); } else Start().Forget();
        } );
        AddButtonCallback( Q<Button>( "explore" ), () => Tune.AppFlow.OpenLink( TuneDeepLink.FromPath( Context, "sheet-music" ) ).Forget());
        RenderData();
    }
    private void OnGeometry( GeometryChangedEvent evt )
        => Root.EnableInClassList( "onboarding-narrow", evt.newRect.width > 0 && evt.newRect.width < 720 );

    public override void RenderData() {
        if ( !IsCurrent ) return;
        base.RenderData();
        // Once a path exists, ShowPath owns the layout, so the quiz view is not redrawn over it.
        if ( _path != null ) return;
        Root.EnableInClassList( "onboarding-ready", false );
        var q = OnboardingQuestions.All[_step];
        _progress.text = $"Question {_step + 1} of {OnboardingQuestions.All.Count}";
        _question.text = q.Prompt;
        // Marks every key up to and including the current step. On step 2, key0 through key2 are
        // complete.
        for ( var i = 0; i < OnboardingQuestions.All.Count; i++ )
            Q<VisualElement>( $"key{i}" ).EnableInClassList( "complete", i <= _step );
        _choices.Clear();
        foreach ( var choice in q.Choices ) {
            var b = new Button { text = choice.Label };
            b.AddToClassList( "onboarding-choice" );
            b.AddToClassList( "btnTxt" );
            b.EnableInClassList( "selected", _answers[_step] == choice );
            b.tooltip = _answers[_step] == choice ? $"{choice.Label}, selected" : choice.Label;
            b.SetEnabled( !_busy );
            // Changing an answer drops the token, so the next Start sends a new request id instead
            // of retrying the old one.
            b.clicked += () => { _answers[_step] = choice; _startId = null; RenderData(); };
            _choices.Add( b );
        }

        var selected = q.Choices.ToList().IndexOf( _answers[_step] );
        // Clear removed the focused button, so focus moves back to the rebuilt button for the
        // saved answer.
        if ( selected >= 0 ) _choices.Query<Button>().AtIndex( selected )?.Focus();
        VisualElements.SetDisplayVisible( _back, _step > 0 );
        _back.SetEnabled( !_busy );
        // Step 3 is the last question when there are four questions.
        _next.text = _busy ? "Building your path…" : _step == 3 ? "Build My Path" : "Continue";
        _next.SetEnabled( !_busy );
        VisualElements.SetDisplayVisible( _result, false );
    }
    private async UniTask Start() {
        if ( !IsCurrent ) return;
        _busy = true;
        _status.text = "Finding a starting point for you…";
        // Preserve a generated token across retries of the same completed
        // answers. Changed answers become a new request, avoiding accidental
        // duplicate state while allowing safe network-response retry.
        _startId ??= Guid.NewGuid().ToString( "N" ) + Guid.NewGuid().ToString( "N" );
        // Redraws with _busy set, so the choices and buttons are disabled and Continue reads
        // "Building your path…".
        RenderData();
        try {
            var path = await Context.BeginRequest<EngagementMutation>()
                .StartOnboarding( _answers[0].Goal!.Value, _answers[1].Level!.Value, _answers[3].StoredDevice!.Value, _answers[2].Interest!.Value, _source, Tune.Events.SessionId, _startId ).Execute();
            // A response that arrives after disposal or a user switch is dropped.
            if ( !IsCurrent ) return;
            _path = path;
            TuneAnalytics.Emit( "tutorial_begin", OnboardingParams.For( path.Onboarding ) );
            Tune.RefreshSession().Forget();
            await ShowPath( path );
        } catch ( Exception e ) {
            if ( _disposed ) return;
            // _startId is kept here, so the retry sends the same token for the same answers.
            _status.text = "We couldn’t build your path. Choose Build My Path to retry.";
            Log.Warning( e, "[ONBOARDING] path request failed" );
        } finally {
            _busy = false;
            // Re-enables the quiz after a failure. When a path was set, the result view is left in
            // place.
            if ( !_disposed && _path == null ) RenderData();
        }
    }
    private async UniTask ShowPath( OnboardingPath path ) {
        if ( !IsCurrent ) return;
        Root.EnableInClassList( "onboarding-ready", path.Steps.Count > 0 );
        _question.text = "Your first piano session";
        _progress.text = "Ready to play";
        VisualElements.SetDisplayVisible( _choices, false );
        VisualElements.SetDisplayVisible( _back, false );
        VisualElements.SetDisplayVisible( _next, false );
        // No steps shows the fallback message. Otherwise the path's Tomorrow text is used, or a
        // default prompt if it is null.
        _status.text = path.Steps.Count == 0 ? "We couldn’t find a released starting point for these answers. You can explore the library below." : path.Tomorrow ?? "Choose a starting point below.";
        _result.Clear();
        VisualElements.SetDisplayVisible( _result, true );
        if ( !string.IsNullOrWhiteSpace( path.LessonId ) ) {
            try {
                // The lesson preview is optional. A failure adds a note and falls through to the
                // step buttons.
                var lesson = await Context.BeginRequest<LessonQuery>().GetLesson( path.LessonId! ).Execute( "Lite" );
                // Returning here also skips the step buttons and library links.
                if ( !IsCurrent ) return;
                var preview = AddController( new Components.CardGrid.CardItemController<Lesson>( Context, lesson,
                    item => Tune.AppFlow.OpenLink( TuneDeepLink.FromPath( Context, item.GetPath() ) ).Forget()
                ) );
                _result.Add( preview.Root );
                preview.RenderData();
            } catch (Exception e) {
                Log.Warning( e, "[ONBOARDING] lesson preview unavailable" );
                _result.Add( new Label( "The lesson preview is unavailable. You can still open your starting point." ) );
            }
        }
        foreach ( var step in path.Steps ) {
            // When a lesson id is present, the first step is labelled "Start Lesson". Every other
            // step uses its own title.
            var b = new Button { text = path.LessonId != null && ReferenceEquals( step, path.Steps.FirstOrDefault() ) ? "Start Lesson" : step.Title };
            b.AddToClassList( "btnTxt" );
            b.AddToClassList( "primaryMedBk" );
            AddButtonCallback( b, () => Tune.AppFlow.OpenLink( TuneDeepLink.FromPath( Context, step.Path ) ).Forget() );
            _result.Add( b );
            if ( !string.IsNullOrWhiteSpace( step.Reason ) ) _result.Add( new Label( step.Reason ) );
        }
        // These three library links are always added, even when the path has no steps.
        foreach ( var (label, destination) in new[] { ("Sheet Music","sheet-music"), ("Exercises","exercises"), ("Tools","tools") } ) {
            var b = new Button { text = label };
            b.AddToClassList( "btnTxt" );
            AddButtonCallback( b, () => Tune.AppFlow.OpenLink( TuneDeepLink.FromPath( Context, destination ) ).Forget() );
            _result.Add( b );
        }
        // The recommendation event is only emitted when there is something to recommend.
        if ( path.Steps.Count > 0 ) TuneAnalytics.Emit( "onboarding_recommendation",
            OnboardingParams.For( path.Onboarding )
        );
        _result.Query<Button>().First()?.Focus();
    }
    public override void Dispose() {
        // Set first so any in-flight continuation in Start or ShowPath sees the disposal and
        // stops.
        _disposed = true;
        Root.UnregisterCallback<GeometryChangedEvent>( OnGeometry );
        base.Dispose();
    }
}

/// <summary>
/// Holds one onboarding controller and remembers which user id it was built for.
/// </summary>
public class OnboardingScreen : TuneScreen {
    private OnboardingController? _controller;
    private string? _controllerUserId;
    private OnboardingSource _entrySource = OnboardingSource.Home;
    public void SetEntryContext( OnboardingPrompts.LaunchContext? context ) {
        // A null or invalid launch context counts as a Home entry.
        _entrySource = context?.IsValid() == true ? context.Source : OnboardingSource.Home;
        // A user switch can complete before the next render; rebind eagerly so
        // the controller belongs to the current user.
        if ( _controller != null && _controllerUserId != Tune.Me.CurrentUser?.Id ) BindController();
        _controller?.SetEntrySource(_entrySource);
    }
    public override TuneSitePage Page => Tune.Sitemap.GetPage<Veldetro.Core.Sitemap.Home.StartPage>();
    protected override void InflateUI() {
        BindController();
    }
    private void BindController()
    {
        // Removes the previous controller before creating a new one for the current user with the
        // current entry source.
        _controller = RemoveController( _controller );
        _controllerUserId = Tune.Me.CurrentUser?.Id;
        _controller = AddController( new OnboardingController( Context, Q<VisualElement>( "onboarding" ), _entrySource ) );
    }
    protected override void RenderData() {
        if ( _controller != null && _controllerUserId != Tune.Me.CurrentUser?.Id ) {
            // The stored entry source belonged to the previous user, so the new controller starts
            // from Home.
            _entrySource = OnboardingSource.Home;
            BindController();
        }
        base.RenderData();
    }
}
