using System.Threading.Tasks;
using Veldetro.Core.Grading.Gradings;

namespace Veldetro.Core.Grading.Prompts;

/// <summary>A prompt shown over play (begin, hints), for an attempt.</summary>
public interface IPlayPrompt {
	string ScreenName { get; }
	Task ShowPrompt(Grader grader);
	void HidePrompt();
}
