/*
 * Turns raw .NET Remoting binary payloads into method-call messages and builds exception replies
 * for them. Incoming bytes are copied into a MemoryStream, rewound and deserialized with a
 * formatter that has no surrogate selector and a Low filter level, tied to the server object URI
 * from app settings. Outgoing ReturnMessages are serialized with a RemotingSurrogateSelector and
 * full assembly names. CreateBinaryFormatter is the shared setup for both directions.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

using KnownRemObjects;
using System.Configuration;

namespace CommModHelpers
{
    /// <summary>
    /// Summary description for RemotingHelper.
    /// </summary>
    public class RemotingHelper
    {
        /// <summary>
        /// Read once, when the class is first used; if the app setting is missing this is null and
        /// is still passed to every UriHeaderHandler.
        /// </summary>
        private static string _wellKnownServerObjUri = ConfigurationManager.AppSettings["ServerWellKnownObjURI"];

        public static IMethodCallMessage GetDeserializedMessage(byte[] requestStream)
        {
            MemoryStream streamRequest = new MemoryStream();
            streamRequest.Write(requestStream, 0, requestStream.Length);
            // Write leaves the position at the end, so without this rewind the formatter would
            // start reading past the data.
            streamRequest.Position = 0;

            return (IMethodCallMessage)DeserializeBinaryRequestMessage(_wellKnownServerObjUri, streamRequest, false,
                TypeFilterLevel.Low);
        }

        public static void CreateExceptionResponse(string exceptionMessage, byte[] requestStream,
            out ITransportHeaders responseHeaders, out byte[] responseStream)
        {
            MemoryStream streamRequest = new MemoryStream();
            streamRequest.Write(requestStream, 0, requestStream.Length);
            streamRequest.Position = 0;

            IMethodCallMessage reqMsg = (IMethodCallMessage)DeserializeBinaryRequestMessage(_wellKnownServerObjUri, streamRequest, false,
                TypeFilterLevel.Low);

            // The reply carries only the message text, paired with the decoded call so the
            // exception answers that request.
            ReturnMessage msg = new ReturnMessage(new Exception(exceptionMessage), reqMsg);

            // A fresh stream holds the reply; ToArray copies its whole contents whatever the
            // position.
            streamRequest = new MemoryStream();
            SerializeBinaryRequestMessage(streamRequest, msg);
            responseHeaders = new BaseTransportHeaders();
            responseStream = streamRequest.ToArray();
        }

        public static void CreateExceptionResponse(Exception exception, IMessage requestMsg, 
            out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            ReturnMessage msg = new ReturnMessage(exception, requestMsg as IMethodCallMessage);
            MemoryStream stream = new MemoryStream();
            SerializeBinaryRequestMessage(stream,msg);
            responseMsg    = msg;
            responseHeaders = new BaseTransportHeaders();
            // Rewound because the stream is handed back for the caller to read from the start.
            stream.Position = 0;
            responseStream  = stream;
        }

        public static void CreateExceptionResponse(Exception exception, IMessage requestMsg, out IMessage responseMsg)
        {
            // Only builds the message, nothing is serialized; a request that is not an
            // IMethodCallMessage is passed on as null.
            responseMsg = new ReturnMessage(exception, requestMsg as IMethodCallMessage);
        }

        internal static BinaryFormatter CreateBinaryFormatter(bool serialize, bool includeVersionsOrStrictBinding)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            if (serialize)
            {
                formatter.SurrogateSelector = new RemotingSurrogateSelector();
            }
            else
            {
                formatter.SurrogateSelector = null;
            }
            formatter.Context = new StreamingContext(StreamingContextStates.Other);
            // True selects Full assembly names including version; false selects Simple names
            // without version.
            formatter.AssemblyFormat = includeVersionsOrStrictBinding ? FormatterAssemblyStyle.Full : FormatterAssemblyStyle.Simple;
            return formatter;
        }

        internal static IMessage DeserializeBinaryRequestMessage(string objectUri, Stream inputStream, bool bStrictBinding, TypeFilterLevel securityLevel)
        {
            BinaryFormatter formatter = CreateBinaryFormatter(false, bStrictBinding);
            // Limits which types the formatter will deserialize.
            formatter.FilterLevel = securityLevel;
            UriHeaderHandler uriHandler = new UriHeaderHandler(objectUri);
            // The handler supplies the object URI to the message being decoded.
            return (IMessage)formatter.Deserialize(inputStream,
                new HeaderHandler(uriHandler.HeaderHandler));
        }

        public static void SerializeBinaryRequestMessage(Stream outputStream, IMessage msg)
        {
            BinaryFormatter formatter = CreateBinaryFormatter(true/*serialize*/,true);
            formatter.Serialize(outputStream, msg, null);
        }

        public static IMessage DeserializeBinaryResponseMessage(Stream inputStream, IMethodCallMessage reqMsg, bool bStrictBinding)
        {
            BinaryFormatter formatter = CreateBinaryFormatter(false, bStrictBinding);
            // The request message lets the formatter match the response to the call it answers.
            return (IMessage)formatter.DeserializeMethodResponse(inputStream, null, reqMsg);
        }
    }
}
