using System;

namespace OptimisationHelpers;

/// <summary>
/// The solver found no design that meets the limits.
/// </summary>
public class NoValidSolutionException : Exception
{
    public NoValidSolutionException(string message) : base(message)
    {
    }
}
