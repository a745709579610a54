using System;

namespace Veldetro.Core.Grading.Training;

/// <summary>Special behaviour of a training step.</summary>
[Flags]
public enum TrainingStepFlags : uint
{
    None = 0,

    /// <summary>The step may be skipped without failing the plan.</summary>
    Optional = 1 << 0,
}
