using IZ.Core.Data;

namespace Veldetro.Core.Grading.Training;

/// <summary>The steps that train one part of a score.</summary>
public class ScorePartTrainingPlan : ModelId
{
}
