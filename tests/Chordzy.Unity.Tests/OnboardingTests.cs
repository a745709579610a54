/*
 * Answers the four onboarding questions of a fresh start through their buttons. It checks the path
 * that is built, its steps and the onboarding stored on the user, then opens the first lesson.
 */
using System;
using System.Linq;
using Pages.Home;
using UnityEngine.UIElements;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U11: the four onboarding questions build a path with a lesson preview and steps, through the start.</summary>
public sealed class OnboardingTests : IDisposable
{
    readonly StartedApp _app = new();

    public void Dispose() => _app.Dispose();

    string Text(string name) => _app.Find<Label>(name).text;

    [Fact]
    public void TheAnswersBuildAPathThatOpensItsFirstStep()
    {
        // An empty path lands a new start on the onboarding screen.
        _app.Open("");
        Assert.IsType<OnboardingScreen>(_app.Scene.Screens.CurrentScreen);
        Assert.Equal("Question 1 of 4", Text("progress"));
        _app.Press("Read music");
        Assert.True(_app.All<Button>().Single(b => b.text == "Read music").ClassListContains("selected"));
        _app.Press("next");
        // Going back from question 2 returns to the first question.
        _app.Press("back");
        Assert.Equal("What do you want from the piano?", Text("question"));
        _app.Press("next");
        _app.Press("A little");
        _app.Press("next");
        _app.Press("Classical");
        _app.Press("next");
        Assert.Equal("Build My Path", _app.Find<Button>("next").text);
        _app.Press("next");

        // The status line appears once the path is built.
        StartedApp.Until(() => Text("status") == "Tomorrow: play it again, a level up.");
        Assert.Equal("First steps", _app.Find<Label>("cardTitle").text);
        Assert.Equal(["Start Lesson", "Keep time with the metronome", "Sheet Music", "Exercises", "Tools"],
            _app.Find<VisualElement>("result").Query<Button>().ToList().Select(b => b.text));
        // The path's first playable is stored on the user's only onboarding.
        Assert.Equal("ode-to-joy/piano", _app.Tune.Me.CurrentUser.Onboardings.Single().PlayableId);
        _app.Press("Start Lesson");
        StartedApp.Until(() => _app.Tune.Navigator.CurrentPage?.Path == "sheet-music/beethoven/ode-to-joy");
    }
}
