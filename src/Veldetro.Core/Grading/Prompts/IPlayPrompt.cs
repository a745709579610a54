using System.Threading.Tasks;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Recording;

namespace Veldetro.Core.Grading.Prompts;

/// <summary>A prompt shown over play (begin, hints): shown for an attempt, and offered the keys played meanwhile.</summary>
public interface IPlayPrompt {
	string ScreenName { get; }
	Task ShowPrompt(Grader grader);
	void HidePrompt();
	bool OnNotePressRelease(PlayedNote note, bool pressed, params PlayedNote[] pressedNotes);
}
