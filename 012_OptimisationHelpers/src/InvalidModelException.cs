using System;

namespace OptimisationHelpers;

/// <summary>
/// The model lacks what an optimisation needs (e.g. too few points), so it cannot be set up.
/// </summary>
public class InvalidModelException : Exception
{
    public InvalidModelException(string message) : base(message)
    {
    }
}
