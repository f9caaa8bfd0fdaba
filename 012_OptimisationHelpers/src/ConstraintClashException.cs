using System;

namespace OptimisationHelpers;

/// <summary>
/// Limits that contradict each other, so no design can meet them all.
/// </summary>
public class ConstraintClashException : Exception
{
    public ConstraintType ConstraintTypes { get; }

    public ConstraintClashException(string message, ConstraintType constraintTypes) : base(message)
    {
        ConstraintTypes = constraintTypes;
    }
}
