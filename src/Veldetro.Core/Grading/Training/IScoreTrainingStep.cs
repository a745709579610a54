namespace Veldetro.Core.Grading.Training;

/// <summary>A step of a score's training plan.</summary>
public interface IScoreTrainingStep
{
}
