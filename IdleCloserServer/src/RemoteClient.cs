using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.Server
{
	/// <summary>
	/// One client's connection. A broken connection only makes it dead, so the server drops it
	/// </summary>
	internal class RemoteClient : IDisposable
	{
		public RemoteClient(TcpClient tcp)
		{
			_tcp = tcp;
			_stream = new MessageStream(tcp);
			RemoteEndPoint = (IPEndPoint) tcp.Client.RemoteEndPoint;
			_connectTime = _lastMessageTime = DateTime.Now;
		}
		
		public ClientInfo Info { get { return _info; } }
		public IdleStates IdleStates { get { return _idleStates; } }
		public IPEndPoint RemoteEndPoint { get; private set; }
		public TimeSpan LiveTime { get { return DateTime.Now - _connectTime; } }
		public bool Alive { get { return _stream.Alive; } }
		
		// Setting it sends it to the client
		public ProcessSearchCriteria SearchCriteria
		{
			set { Send(value); }
		}
		
		public void Update(List<Message> messages)
		{
			try {
				foreach (var message in _stream.ReadAll()) {
					_lastMessageTime = DateTime.Now;
					_info = message as ClientInfo ?? _info;
					_idleStates = message as IdleStates ?? _idleStates;
					messages.Add(message);
				}
			} catch (Exception) {
				// Any failure breaks the stream, so the client is not alive any more
			}
		}
		
		public void Send(Message message)
		{
			try {
				_stream.Write(message);
			} catch (MessageStreamException) {
				// The stream is broken, so the client is not alive any more
			}
		}
		
		public bool DidNotReceivedAnyMessagesFor(TimeSpan span)
		{
			return DateTime.Now - _lastMessageTime > span;
		}
		
		public void Dispose()
		{
			_tcp.Close();
		}
		
		public override string ToString()
		{
			return string.Format("{0} ({1})", _info, RemoteEndPoint);
		}
		
		TcpClient             _tcp;
		MessageStream         _stream;
		ClientInfo            _info         = ClientInfo.Unknown;
		IdleStates            _idleStates   = new IdleStates();
		DateTime              _connectTime;
		DateTime              _lastMessageTime;
	}
}
