#region Using Directives
using System;
using KnownRemObjects;
#endregion

namespace RemotingRedirectionProvider
{
    /// <summary>
    /// Delegate for Redirector Events.
    /// </summary>
    /// <param name="args">Arguments for Redirector Events are in the form of MonitorEventArgs.</param>
    public delegate void RedirectorEventHandler(MonitorEventArgs args);
}
