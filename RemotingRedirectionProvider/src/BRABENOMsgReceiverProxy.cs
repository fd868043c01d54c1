using System;
using System.Net.Sockets; 
using System.Threading;

using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
 
using CommModHelpers;  
using KnownRemObjects;
using System.Security.Principal;

using System.Reflection;
using log4net; 
using System.Configuration;
 
namespace RemotingRedirectionProvider
{ 
	public class BRABENOMsgReceiverProxy : RealProxy
	{ 
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);  
		 
		private string _url = null;
		private BRABENOHostClient _client = null;
		 
		private int _pingListenerTimeoutInSeconds;
		private double _requestListenerTimeoutInMinutes;
		private double _pingMessageTimeoutInSeconds;
		private double _requestMessageTimeoutInMinutes;

		public BRABENOMsgReceiverProxy(Type type, string url, BRABENOHostClient client) : base (type)
		{ 
			_url = url;
			_client = client;

			_pingListenerTimeoutInSeconds = int.Parse(ConfigurationManager.AppSettings["PingListenerTimeoutInSeconds"]);
			_requestListenerTimeoutInMinutes = double.Parse(ConfigurationManager.AppSettings["RequestListenerTimeoutInMinutes"]);
			_pingMessageTimeoutInSeconds = double.Parse(ConfigurationManager.AppSettings["PingMessageTimeoutInSeconds"]);
			_requestMessageTimeoutInMinutes = double.Parse(ConfigurationManager.AppSettings["RequestMessageTimeoutInMinutes"]);
			
			if(_pingListenerTimeoutInSeconds > _pingMessageTimeoutInSeconds)
			{ 
				throw new Exception("PingListenerTimeout cannot be greater than PingMessageTimeout");
			}
			if(_requestListenerTimeoutInMinutes > _requestMessageTimeoutInMinutes)
			{
				throw new Exception("RequestListenerTimeout cannot be greater than RequestMessageTimeout");
			}
		} 
		  
		public override IMessage Invoke(IMessage msg)
		{ 
			try
			{
				msg.Properties["__Uri"] = _url;

				MemoryStream requestStream = new MemoryStream();

				RemotingHelper.SerializeBinaryRequestMessage(requestStream,msg);
				
				BaseTransportHeaders outgoingHeaders = new BaseTransportHeaders();
				outgoingHeaders.ContentType = "application/octet-stream";
				outgoingHeaders.RequestUri = _url;
					
				byte[] requestBytes = requestStream.ToArray();
 

				RequestMessageWrapper rqWrapper=null;
		
				string methodName = (string)msg.Properties["__MethodName"];
 
				ResponseMessageWrapper rsWrapper=null;

				if(_client == null)
				{ 
					if(log.IsDebugEnabled){log.Debug(String.Format("Client \"{0}\" is currently not registered on server.",_url));}
					return null;
				} 

				//for ping messages, we need to use the PingReuestListener
				//so there has to be seperate RequestListeners which are serving the PingRequestQueue
				//also a seperate ResponseQueue from which the PingResponseListener is dequeing
				//similarly this ping listener has to have a defined timeout in configuration
				if(methodName.Equals("Ping"))
				{						
					//for ping messages we set an arbitrary timetout, limiting the time it stays in the queue. 
					DateTime timeout = DateTime.Now + TimeSpan.FromSeconds(_pingMessageTimeoutInSeconds);
					rqWrapper = new RequestMessageWrapper(msg,outgoingHeaders,requestBytes,Thread.CurrentPrincipal, false, timeout);
					
					_client.PingRequestQueue.Enqueue(rqWrapper);

					//Retrieving ping response
					rsWrapper =  _client.PingResponseQueue.DequeueById(rqWrapper.Id,_pingListenerTimeoutInSeconds); 		
				}  
				//Echo messages are used to ping a remote monitor, which is also a remoting server.
				else if (methodName.Equals("EchoMessage"))
				{
					//for ping messages we set an arbitrary timetout, limiting the time it stays in the queue. 
					DateTime timeout = DateTime.Now + TimeSpan.FromSeconds(_pingMessageTimeoutInSeconds);
					rqWrapper = new RequestMessageWrapper(msg,outgoingHeaders,requestBytes,Thread.CurrentPrincipal, false, timeout);
					
					_client.RequestQueue.Enqueue(rqWrapper);						

					//Retrieving request response
					rsWrapper =  _client.ResponseQueue.DequeueById(rqWrapper.Id,_pingListenerTimeoutInSeconds); 					
				}
				else 
				{	
					DateTime timeout = DateTime.Now + TimeSpan.FromMinutes(_requestMessageTimeoutInMinutes);
					rqWrapper = new RequestMessageWrapper(msg,outgoingHeaders,requestBytes,Thread.CurrentPrincipal, false, timeout); 
 		
					_client.RequestQueue.Enqueue(rqWrapper);

					//Retrieving request response
					rsWrapper =  _client.ResponseQueue.DequeueById(rqWrapper.Id,(int)TimeSpan.FromMinutes(_requestListenerTimeoutInMinutes).TotalSeconds); 										
				}    
				
				if(rsWrapper == null)
				{ 
					if(log.IsDebugEnabled){log.Debug(String.Format("BRABENOMsgReceiverProxy for client \"{0}\" is dequeing a null message probably due to revocation action.",_client.ClientId));}
					return null;
				} 

				byte[] buffer = rsWrapper._responseStream;

				MemoryStream responseStream = new MemoryStream();
				responseStream.Write(buffer,0,buffer.Length);
				responseStream.Position=0;

				return RemotingHelper.DeserializeBinaryResponseMessage(responseStream,msg as IMethodCallMessage,false);
			}
			catch(Exception e)
			{
				return new ReturnMessage(e, msg as IMethodCallMessage);
			}
		} 
	}
}
