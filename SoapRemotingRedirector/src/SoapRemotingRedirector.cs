/*
 * Declares a delegate that yields a SOAP envelope for a given message id within a timeout, and an
 * interface that maps one message object to a result object.
 */
using System;
using Microsoft.Web.Services3;
using KnownRemObjects.Serialization;
using RemotingSecurityProvider;
using RemotingRedirectionProvider;
using System.Runtime.Remoting.Services;

namespace SoapRemotingRedirector
{
    /// <summary>
    /// Soap Delegate
    /// </summary>
    public delegate SoapEnvelope DequeueResponseDelegate(TimeSpan timeOut, string messageId);

    /// <summary>
    /// Message processor interface
    /// </summary>
    public interface IMessageProcessor
    {
        /// <summary>
        /// Both parameter and return are typed object, so the caller must cast the result to
        /// whatever type the implementation produces.
        /// </summary>
        object ProcessMessage(object message);
    }
}
