using System;
using System.Threading;

namespace Usuals.EventTools
{
  public static class EventHandlerExtensions
  {
    /// <summary>
    /// Posts to the SynchronizationContext current at this call; without one, the handler itself.
    /// </summary>
    public static EventHandler<T> Dispatched<T>(this EventHandler<T> _handler)
    {
      var context = SynchronizationContext.Current;
      if (context == null)
        return _handler;

      return (sender, e) => context.Post(state => _handler(sender, e), null);
    }
  }
}
