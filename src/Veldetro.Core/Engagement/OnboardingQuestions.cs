/*
 * Holds the fixed onboarding questionnaire: four questions, each with three answer choices. Each
 * choice carries its label and sets exactly one of its optional values, so the non-null value
 * tells which question an answer belongs to and what it means.
 */
using System.Collections.Generic;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Sounds;

namespace Veldetro.Core.Engagement;

public enum OnboardingGoal { Songs, Reading, Relax }

/// <summary>
/// Stored through a choice's StoredDevice value.
/// </summary>
public enum OnboardingDevice { MidiKeyboard, OnScreenPiano, AcousticPiano }

/// <summary>An answer to an onboarding question: its label and the one value it sets.</summary>
public record OnboardingAnswerChoice(string Label, OnboardingGoal? Goal = null, SkillLevel? Level = null, MusicGenre? Interest = null, OnboardingDevice? StoredDevice = null);

/// <summary>
/// Choices are kept in the order they are listed.
/// </summary>
public record OnboardingQuestion(string Prompt, OnboardingAnswerChoice[] Choices);

/// <summary>The four onboarding questions, in order: goal, level, interest, device.</summary>
public static class OnboardingQuestions {
	/// <summary>
	/// One shared array exposed as a read-only list, ordered goal, level, interest, device.
	/// </summary>
	public static readonly IReadOnlyList<OnboardingQuestion> All = new[] {
		new OnboardingQuestion("What do you want from the piano?", new[] {
			new OnboardingAnswerChoice("Play songs I love", Goal: OnboardingGoal.Songs),
			new OnboardingAnswerChoice("Read music", Goal: OnboardingGoal.Reading),
			new OnboardingAnswerChoice("Relax", Goal: OnboardingGoal.Relax),
		}),
		new OnboardingQuestion("How much have you played?", new[] {
			new OnboardingAnswerChoice("Never", Level: SkillLevel.TotalBeginner),
			new OnboardingAnswerChoice("A little", Level: SkillLevel.Beginner),
			new OnboardingAnswerChoice("I play pieces", Level: SkillLevel.Intermediate),
		}),
		new OnboardingQuestion("Which music do you like?", new[] {
			new OnboardingAnswerChoice("Classical", Interest: MusicGenre.Classical),
			new OnboardingAnswerChoice("Children's songs", Interest: MusicGenre.Children),
			new OnboardingAnswerChoice("Pop", Interest: MusicGenre.Pop),
		}),
		new OnboardingQuestion("What will you play on?", new[] {
			new OnboardingAnswerChoice("A MIDI keyboard", StoredDevice: OnboardingDevice.MidiKeyboard),
			new OnboardingAnswerChoice("The on-screen piano", StoredDevice: OnboardingDevice.OnScreenPiano),
			new OnboardingAnswerChoice("An acoustic piano", StoredDevice: OnboardingDevice.AcousticPiano),
		}),
	};
}
