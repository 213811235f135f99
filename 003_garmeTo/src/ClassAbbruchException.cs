/*
 * Defines a custom exception type whose constructors pass any message and inner exception straight
 * to Exception.
 */
using System;

namespace garmeTo
{
  public class ClassAbbruchException : Exception
  {
    public ClassAbbruchException()
    {
    }
    public ClassAbbruchException(string message) : base(message)
    {
    }
    /// <summary>
    /// Keeps the causing exception as InnerException, so its details stay reachable when this is
    /// caught.
    /// </summary>
    public ClassAbbruchException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
