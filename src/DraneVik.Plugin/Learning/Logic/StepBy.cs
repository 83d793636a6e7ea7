namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>Who finished a lesson step.</summary>
public enum StepBy
{
    /// <summary>The learner.</summary>
    User,
    /// <summary>The lesson did it for the learner.</summary>
    Project,
    Self = User,
    Helped = Project,
}
