/*
 * Shows the prompt between attempts: the graded result of the grader's last attempt, the attempt
 * that comes next, and controls for skill level, backing and metronome. LoadPrompt takes the
 * grader and the upcoming attempt and builds the progress bar, the skill-level selector and the
 * count-in. ShowPrompt stores the grader, renders, and waits until the prompt is hidden or the
 * virtual keyboard's next prompt is passed. RenderData draws nothing until ShowPrompt has set
 * Grader, because IsReady requires it. Continue passes that next prompt, while Return marks the
 * prompt as leaving and navigates to the lesson or to the home page. A nested controller edits the
 * metronome preferences and writes them back after each change.
 */
using Audio.Instruments;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Data;
using Lib.Behaviours;
using Pages.Skills;
using System;
using System.Linq;
using System.Threading.Tasks;
using Components.Skills;
using Lib.UI;
using Veldetro.Core.Sounds.Backing;
using Veldetro.Core.Engagement;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.Prompts;
using Veldetro.Core.Grading.Training.Trainers;
using Veldetro.Core.Lessons;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Home;
using Veldetro.Core.Sounds.Metronome;
using Veldetro.Core.Time;
using Veldetro.Core.Users;
using UnityEngine;
using UnityEngine.UIElements;

namespace Pages.Play.Prompts
{
    public class BeginPlayPrompt : TuneUiBehaviour, IPlayPrompt
    {
        /// <summary>
        /// Holds the skill progress bar built in LoadProgressBar, and is shown only when the
        /// trainer is a LessonChallengeTrainer.
        /// </summary>
        VisualElement _skill;

        Label _outcomeTitle;
        Label _outcomeStars;
        Label _scoreHeadline;
        Label _skillLine;
        Label _dimensions;
        Label _counts;
        Label _pointsLine;
        VisualElement _actions;
        Button _continueBtn;
        Button _returnBtn;
        VisualElement _skillLevel;
        Label _subtitle;

        /// <summary>
        /// Block with the last attempt's results; RenderData makes it visible only when there is a
        /// result to show.
        /// </summary>
        VisualElement _last;
        AttemptScoreController _lastAttemptScoreController;
        /// <summary>
        /// Holds the next-up header and subtitle, the backing controls that each render re-adds,
        /// and the practice options button that InflateUI appends.
        /// </summary>
        VisualElement _next;
        Label _nextHeader;
        
        /// <summary>
        /// Rebuilt by LoadProgressBar, which disposes the previous bar first.
        /// </summary>
        ScorePartProgressBarController _skillBar;
        /// <summary>
        /// Null until the first LoadPrompt, which disposes any earlier selector and then creates a
        /// new one.
        /// </summary>
        SkillLevelSelector? _skillLevelSelector;

        /// <summary>
        /// The attempt to be played next; the skill selector, LoadMetronome and the practice
        /// options popup all write into its Options.
        /// </summary>
        GradedAttempt? _currentAttempt;
        Button _metronomeOptions;
        
        /// <summary>
        /// Grader is only assigned in ShowPrompt, so before that call RenderData returns right
        /// after the base render.
        /// </summary>
        public override bool IsReady => base.IsReady && Grader != null;
        public string ScreenName => "Begin Play";
        
        
        public Grader? Grader { get; private set; }
        
        /// <summary>
        /// Returns true only when the attempt has no DrillDown and isn't resuming one; the return
        /// value depends only on the attempt, not on the controls built here.
        /// </summary>
        public async UniTask<bool> LoadPrompt(Grader grader, GradedAttempt attempt)
        {
            await Activate();
            _currentAttempt = attempt;
            LoadProgressBar(grader, attempt);

            // The old selector is disposed before being replaced, so this prompt keeps only the
            // newest selector wired to OnChangedSkillSpeed.
            _skillLevelSelector?.Dispose();

            // The tempo is read at the attempt's starting beat, and its Bpm is narrowed to ushort
            // for the selector.
            var tempo = grader.ScorePart.GetTempoAtBeatNumber(attempt.BeatRange.BeatNumber);
            _skillLevelSelector = new SkillLevelSelector(Context, this.Q<VisualElement>("skillLevel"),
                attempt.Options.Skill, (ushort)tempo.Bpm, grader.ScorePart.IntroLevels);
            _skillLevelSelector.OnSkillSpeedChange.AddListener(OnChangedSkillSpeed);

            // Runs after the selector is built so the count-in and the practice options button
            // reflect this attempt's WaitForMe flag.
            LoadMetronome(attempt);
            
            return attempt.DrillDown == null && !attempt.Options.IsDrillDownResume;
        }

        /// <summary>
        /// In wait-for-me mode the count-in is zero bars and the practice options button is hidden;
        /// otherwise the stored count-in setting goes through MetronomeCountIn.Bars to get the
        /// number of bars.
        /// </summary>
        void LoadMetronome(GradedAttempt attempt)
        {
            var metronome = ReadMetronome();
            attempt.Options.CountInBars = attempt.Options.WaitForMe
                ? 0
                : MetronomeCountIn.Bars(metronome.CountInBars);
            _metronomeOptions.SetDisplayVisible(!attempt.Options.WaitForMe);
        }

        MetronomeSettings ReadMetronome()
        {
            return Tune.Me.Prefs.Metronome;
        }

        void LoadProgressBar(Grader grader, GradedAttempt attempt)
        {
            _skillBar?.Dispose();
            // The bar is built from a fresh skill map from the trainer plus the attempt, so a
            // change of skill level or speed gets a new bar rather than an update.
            _skillBar = new ScorePartProgressBarController(grader.Trainer.CreateSkillMap(), attempt, _skill);
        }

        /// <summary>
        /// Needs both _currentAttempt and Grader to be set. The options are written first so that
        /// the metronome, the progress bar and the render that follow read the new skill level and
        /// speed.
        /// </summary>
        void OnChangedSkillSpeed(SkillLevel skillLevel, int speed)
        {
            _currentAttempt.Options.WithSkillLevel(skillLevel);
            _currentAttempt.Options.Speed = speed;
            LoadMetronome(_currentAttempt);
            LoadProgressBar(Grader, _currentAttempt);
            RenderData();
        }

        protected override void RenderData()
        {
            base.RenderData();
            if (!IsReady) return;

            // Any element named backingDefaults is removed before the backing controls are added
            // again, so that repeated renders don't pile up copies.
            _next.Q<VisualElement>("backingDefaults")?.RemoveFromHierarchy();
            if (_currentAttempt != null)
                _next.Add(BackingControls.Create(Context, _currentAttempt, centered: true));

            var next = _currentAttempt;
            var last = Grader?.LastAttempt;

            if (next != null)
            {
                // For improv the header reads "Improvise over" + title, with " · " + the backing
                // style name when the stored style id resolves. Otherwise it is "Re-Play: " after
                // a repeat attempt, or "Next Up: " in other cases, followed by the attempt text.
                _nextHeader.text = next.Options.IsImprov
                    ? "Improvise over " + ImprovTitle(next)
                        + (BackingStyles.ById(Tune.Me.Prefs.Backing.StyleId) is { } style ? " · " + style.Name : "")
                    : (last?.IsRepeat == true ? "Re-Play: " : "Next Up: ") + next.AttemptText;
                _subtitle.text = next.SubHeadingText;
                _next.visible = true;
            }
            else _next.visible = false;

            // The skill bar and the level selector appear only for lesson challenges; other
            // trainers hide both.
            var isLesson = Grader?.Trainer is LessonChallengeTrainer;
            _skill.SetDisplayVisible(isLesson);
            _skillLevel.SetDisplayVisible(isLesson);
            
            // Results are shown only when a last attempt exists and the next attempt, if there is
            // one, is not a drill-down attempt; otherwise the else branch clears everything.
            if (last != null && next?.Options.DrillDownAttempt == null)
            {
                var levelUp = last.IsLevelUp;
                // Star comparison applies only to lessons, so for other trainers newerStar is
                // always false.
                var newerStar = isLesson && NewerLessonStar(last);
                var result = PracticeResultText.Describe(
                    last, levelUp, last.IsLevelDown, newerStar, isLesson);

                _scoreHeadline.text = result.Headline;
                // The celebrate class is added or removed on every render, so a headline that
                // celebrated before is cleared when the new result doesn't celebrate.
                if (result.Celebrate)
                    _scoreHeadline.AddToClassList("celebrate");
                else
                    _scoreHeadline.RemoveFromClassList("celebrate");
                _outcomeTitle.text = result.Outcome;
                _skillLine.text = result.SkillLine;
                _dimensions.text = result.Dimensions;
                _counts.text = result.Counts;
                // A null PointsLine both blanks the label and hides it from layout.
                _pointsLine.text = result.PointsLine ?? "";
                _pointsLine.SetDisplayVisible(result.PointsLine != null);
                _continueBtn.text = result.ContinueLabel;
                _returnBtn.text = result.ReturnLabel;

                _lastAttemptScoreController.ItemData = last;
                _outcomeStars.text = OutcomeStarsText(last);

                _last.visible = true;
                _actions.SetDisplayVisible(true);
            }
            else
            {
                // Every field is cleared so that an earlier attempt's text never lingers while the
                // block is hidden.
                _scoreHeadline.text = "";
                _scoreHeadline.RemoveFromClassList("celebrate");
                _outcomeTitle.text = "";
                _skillLine.text = "";
                _dimensions.text = "";
                _counts.text = "";
                _pointsLine.text = "";
                _pointsLine.SetDisplayVisible(false);
                _outcomeStars.text = "";
                _last.visible = false;
                _actions.SetDisplayVisible(false);
            }
        }

        /// <summary>Headline text: the score's title, with its subtitle when it has one.</summary>
        static string ImprovTitle(GradedAttempt attempt)
        {
            // Falls back to the attempt's own text when the score part has no score.
            var score = attempt.ExpectedScorePart.Score;
            if (score == null) return attempt.AttemptText;
            return string.IsNullOrWhiteSpace(score.Subtitle)
                ? score.Title
                : score.Title + " " + score.Subtitle;
        }

        /// <summary>Passes the next-prompt, which ends the wait in ShowPrompt.</summary>
        void OnContinue()
        {
            Tune.AppFlow.VirtualKeyboard.PassNextPrompt();
        }

        /// <summary>
        /// Leaves without playing the next item: back to the lesson, or to the
        /// home page when there is no lesson to return to.
        /// </summary>
        void OnReturn()
        {
            // Leaving is set before HidePrompt because hiding ends ShowPrompt's wait, and the
            // awaiting code can then read Leaving as true; it stays true until the next
            // ShowPrompt.
            Leaving = true;
            HidePrompt();
            var lessonId = Grader?.Trainer is LessonChallengeTrainer l
                ? l.Challenge.LessonId : null;
            // With lesson id "abc" the path is "lessons/abc"; with no lesson the path is empty. If
            // FromPath gives no link, the home page is opened instead.
            var path = string.IsNullOrEmpty(lessonId) ? "" : "lessons/" + lessonId;
            var link = TuneDeepLink.FromPath(Context, path);
            if (link != null) Navigator.AppFlow.OpenLink(link).Forget();
            else Navigator.OpenPage<HomePage>();
        }

        private static string GetTimingText(IGradedObject graded)
        {
            var txt = Bips.BipPct(graded.Timing, 0) + "%";
            if (graded.TimingAttack != 0 || graded.TimingRelease != 0)
            {
                txt += " (";
                txt += GetTimingText(graded.TimingAttack);
                txt += ")";
            }

            return txt;
        }

        private static string GetTimingText(decimal timing)
        {
            if (timing == 0) return "perfect!";
            return GetTimingModifier(timing) + " " + (timing < 0 ? "late" : "early");
        }

        private static string GetTimingModifier(decimal timing)
        {
            timing = Math.Abs(timing);
            if (timing < .0375m)
                return "a tiny bit";
            if (timing < .075m)
                return "a little";
            if (timing < .1125m)
                return "somewhat";
            return "very";
        }

        private static string GetAccuracyText(IGradedObject graded)
        {
            var txt = Bips.BipPct(graded.Accuracy, 0) + "%";
            string? missed = graded.NotesHit < graded.NoteCount
                ? $"{graded.NoteCount - graded.NotesHit} missed"
                : null;
            string? extra = graded.NotesExtra > 0
                ? $"{graded.NotesExtra} extra"
                : null;

            if (missed != null || extra != null)
            {
                txt += " (";
                if (missed != null && extra != null)
                {
                    txt += missed + ", " + extra;
                }
                else if (missed != null)
                {
                    txt += missed;
                }
                else
                {
                    txt += extra;
                }

                txt += ")";
            }

            return txt;
        }
        /// <summary>
                 /// True when this lesson attempt earned more stars than the student's
                 /// kept record.
                 /// </summary>
        private bool NewerLessonStar(GradedAttempt lastAttempt)
            {
                // False for any trainer other than a lesson challenge, and false when the attempt
                // didn't level up.
                if (Grader?.Trainer is not LessonChallengeTrainer trainer
                    || !lastAttempt.IsLevelUp) return false;
                var challenge = trainer.Challenge;
                var earned = StarRating.Stars(challenge.PassingLevel, lastAttempt.Options.Skill);
                // Any missing link in the chain (user, lesson record, challenge record) leaves
                // prog null, and that null is passed to BestClearedLevel's caller as the stored
                // best.
                var prog = Tune.Me.CurrentUser?.Lessons
                    ?.FirstOrDefault(l => l.LessonId == challenge.LessonId)
                    ?.Challenges.FirstOrDefault(c => c.ChallengeId == challenge.Id);
                var best = StarRating.Stars(challenge.PassingLevel, prog?.BestClearedLevel());
                // Strictly greater, so matching the stored star count doesn't count as newer.
                return earned > best;
            }

            /// <summary>
            /// Best-and-this-try stars for a lesson attempt.
            /// </summary>
        private string OutcomeStarsText(GradedAttempt lastAttempt)
            {
                // Non-lesson trainers show no star line.
                if (Grader?.Trainer is not LessonChallengeTrainer trainer) return "";
                var challenge = trainer.Challenge;
                // An attempt earns stars only if it levelled up; any other attempt counts as 0
                // stars.
                var attemptStars = lastAttempt.IsLevelUp
                    ? StarRating.Stars(challenge.PassingLevel, lastAttempt.Options.Skill) : 0;
                var prog = Tune.Me.CurrentUser?.Lessons
                    ?.FirstOrDefault(l => l.LessonId == challenge.LessonId)
                    ?.Challenges.FirstOrDefault(c => c.ChallengeId == challenge.Id);
                var best = StarRating.Stars(challenge.PassingLevel, prog?.BestClearedLevel());
                // Best is raised to this try, so the line never shows a best below the current
                // result. With 2 earned and 1 stored it reads "This try: 2 stars · best: 2"; with
                // 0 earned and 1 stored it reads "Best: 1 star".
                if (attemptStars > best) best = attemptStars;
                return attemptStars > 0
                    ? $"This try: {attemptStars} star{(attemptStars == 1 ? "" : "s")} · best: {best}"
                    : $"Best: {best} star{(best == 1 ? "" : "s")}";
            }


        /// <summary>
        /// Looks up the named elements from the layout and wires the buttons; RenderData and
        /// LoadPrompt use these fields, so this must run first. The practice options button is
        /// built in code rather than found.
        /// </summary>
        protected override void InflateUI()
        {
            _outcomeTitle = this.Q<Label>("outcomeTitle");
            _outcomeStars = this.Q<Label>("outcomeStars");
            _scoreHeadline = this.Q<Label>("scoreHeadline");
            _skillLine = this.Q<Label>("skillLine");
            _dimensions = this.Q<Label>("dimensions");
            _counts = this.Q<Label>("counts");
            _pointsLine = this.Q<Label>("pointsLine");
            _actions = this.Q<VisualElement>("actions");
            _continueBtn = this.Q<Button>("continueBtn");
            _returnBtn = this.Q<Button>("returnBtn");
            AddButtonCallback(_continueBtn, OnContinue);
            AddButtonCallback(_returnBtn, OnReturn);

            _last = this.Q<VisualElement>("last");
            _lastAttemptScoreController = new AttemptScoreController(Context, this.Q<VisualElement>("lastAttemptScore"));
            _next = this.Q<VisualElement>("next");
            _nextHeader = this.Q<Label>("nextText");
            _subtitle = this.Q<Label>("subtitle");
            _skill = this.Q<VisualElement>("skill");

            _skillLevel = this.Q<VisualElement>("skillLevel");

            _metronomeOptions = new Button
            {
                name = "practiceOptions",
                text = "Practice options"
            };
            _metronomeOptions.AddToClassList("marginTopMd");
            AddButtonCallback(_metronomeOptions, () => {
              // Does nothing without an attempt or in wait-for-me mode, the same mode in which
              // LoadMetronome hides this button.
              if (_currentAttempt == null || _currentAttempt.Options.WaitForMe) return;
              Tune.AppFlow.Popups.ShowPopup("Practice options", MetronomeOptions(Context, _currentAttempt));
            });
            _next.Add(_metronomeOptions);

        }
        
        /// <summary>
        /// Public factory for the practice options popup content, bound to the given attempt.
        /// </summary>
        public static TuneUiController MetronomeOptions(IZContext context, GradedAttempt attempt)
        {
            return new PlayMetronomeOptions(context, attempt);
        }

        /// <summary>
        /// Builds the metronome and speed-trainer controls, starting from the current preferences.
        /// Each change goes through Commit, which normalizes the settings, stores them back in the
        /// preferences, emits a change and refreshes which controls are enabled.
        /// </summary>
        sealed class PlayMetronomeOptions : TuneUiController
        {
            public PlayMetronomeOptions(IZContext context, GradedAttempt attempt) : base(context,
                new VisualElement())
            {
                Root.AddToClassList("marginMd");

                var settings = Tune.Me.Prefs.Metronome;
                // These four are declared up front because the local Commit refers to them; all
                // are assigned before any callback can run.
                Slider volume = null; DropdownField subdivision = null; SliderInt step = null, bars = null;

                var enabled = new Toggle
                {
                    label = "Metronome enabled",
                    value = settings.Enabled
                };
                enabled.AddToClassList("marginTop-UiToolkit-Toggle");
                enabled.RegisterValueChangedCallback(e =>
                    {
                        settings.Enabled = e.newValue;
                        Commit();
                    });
                Root.Add(enabled);

                volume = new Slider("Volume", 0, 100)
                {
                    value = (float)(settings.Volume * 100)
                };
                volume.AddToClassList("marginTop");
                volume.RegisterValueChangedCallback(e =>
                {
                    // The slider works in 0–100 while the setting is a fraction, so a slider value
                    // of 75 stores 0.75.
                    settings.Volume = e.newValue / 100.0;
                    Commit();
                });
                Root.Add(volume);

                var count = new DropdownField("Count-in",
                    MetronomeCountIn.Options.Select(o => o.label).ToList(),
                    MetronomeCountIn.IndexOf(settings.CountInBars));
                count.AddToClassList("marginTop");
                count.RegisterValueChangedCallback(e =>
                {
                    // The setting stores the index of the chosen label in
                    // MetronomeCountIn.Options, not a bar count; LoadMetronome turns it into bars
                    // through MetronomeCountIn.Bars.
                    settings.CountInBars = count.choices.IndexOf(e.newValue);
                    Commit();
                });
                Root.Add(count);

                subdivision = new DropdownField("Subdivision",
                    ((MetronomeSubdivision[])Enum.GetValues(typeof(MetronomeSubdivision)))
                    .Select(o => o.ToText())
                    .ToList(),
                    (int)settings.Subdivision);
                subdivision.AddToClassList("marginTop");
                subdivision.RegisterValueChangedCallback(e =>
                {
                    settings.Subdivision = (MetronomeSubdivision)subdivision.choices.IndexOf(e.newValue);
                    Commit();
                });
                Root.Add(subdivision);

                var trainer = new Toggle
                {
                    label = "Speed trainer",
                    value = settings.TrainerEnabled
                };
                trainer.AddToClassList("marginTop-UiToolkit-Toggle");
                trainer.RegisterValueChangedCallback(e =>
                    {
                        settings.TrainerEnabled = e.newValue;
                        Commit();
                    });
                Root.Add(trainer);

                // The step ranges from 1 to 5 and the clean-bar count below from 1 to 8, both
                // bounded by the sliders.
                step = new SliderInt("Speed step", 1, 5)
                {
                    value = settings.TrainerStep
                };
                step.AddToClassList("marginTop");
                step.RegisterValueChangedCallback(e =>
                {
                    settings.TrainerStep = e.newValue;
                    Commit();
                });
                Root.Add(step);

                bars = new SliderInt("Clean bars per step", 1, 8)
                {
                    value = settings.TrainerBars
                };
                bars.AddToClassList("marginTop");
                bars.RegisterValueChangedCallback(e =>
                {
                    settings.TrainerBars = e.newValue;
                    Commit();
                });
                Root.Add(bars);

                void Commit()
                {
                    settings.Normalized();
                    Tune.Me.Prefs.Metronome = settings;
                    settings.EmitChange();
                    attempt.Options.CountInBars = settings.CountInBars;
                    // Volume and subdivision are usable only while the metronome is enabled; step
                    // and bars only while the speed trainer is enabled.
                    volume.SetEnabled(settings.Enabled);
                    subdivision.SetEnabled(settings.Enabled);
                    step.SetEnabled(settings.TrainerEnabled);
                    bars.SetEnabled(settings.TrainerEnabled);
                }
            }
        }

        /// <summary>
        /// Leaving is reset and Grader set before rendering, because IsReady needs Grader. The task
        /// completes only after the wait ends and the prompt is hidden again.
        /// </summary>
        public async Task ShowPrompt(Grader grader)
        {
            Leaving = false;
            Grader = grader;
            gameObject.SetActive(true);
            IsHidden = false;
            RenderData();
            Tune.AppFlow.VirtualKeyboard.ShowNextPrompt().Forget();
            // Polled each frame; the wait ends either when the Continue button passes the next
            // prompt or when HidePrompt runs, for example from Return.
            await UniTask.WaitUntil(() => IsHidden
                                          || Tune.AppFlow.VirtualKeyboard.NextPromptPassed).AsTask();
            HidePrompt();
        }

        public void HidePrompt()
        {
            // Setting IsHidden is what releases a pending ShowPrompt wait.
            IsHidden = true;
            Tune.AppFlow.VirtualKeyboard.Close();
        }

        public bool Leaving { get; private set; }
    }
}
