/*
 * Carries the reason an underlying client disconnected, plus an optional message that defaults to
 * null, as event data. Both properties have private setters and are assigned only in the
 * constructor, so handlers cannot change them.
 */
using System;

namespace Xamarin.Messaging.Client
{
  /// <summary>
  /// Event arguments used when underlying client gets disconnected.
  /// </summary>
  public class DisconnectedEventArgs : EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DisconnectedEventArgs"/> class.
    /// </summary>
    /// <param name="reason"> The reason. </param>
    /// <param name="message"> The message. </param>
    public DisconnectedEventArgs(DisconnectedReason reason, string message = null)
    {
      Reason = reason;
      Message = message;
    }

    /// <summary>
    /// Gets the reason.
    /// </summary>
    public DisconnectedReason Reason { get; private set; }

    /// <summary>
    /// Gets the message.
    /// </summary>
    public string Message { get; private set; }
  }
}
