/*
 * Defines an exception signalling that an operation is already in progress, with the usual
 * constructors, serialization support included.
 */
namespace Briderix.CalriTo.Zip
{
 using System;
 using System.Runtime.Serialization;

 [Serializable]
 public class BusyException : ApplicationException
 {
  public BusyException() : base("Operation in progress.")
  { }

  public BusyException(string message) : base(message)
  { }

  public BusyException(string message, Exception e) : base(message, e)
  { }

  /// <summary>
  /// Rebuilds the exception from serialized data, which the Serializable attribute needs.
  /// </summary>
  protected BusyException(SerializationInfo info, StreamingContext context) : base(info, context)
  { }
 }
}
