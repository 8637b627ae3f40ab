/*
 * TCP client to the AAComm server address given by CommCommons, connected in the constructor with
 * its receive loop started at once. Incoming bytes are collected in _Rx until the text ends with
 * '>' then '\r', and the whole text, terminator included, is passed to MessageReceivedEvent.
 * Errors go to ErrorEvent, except one socket error code that goes to CommunicatorClosedEvent.
 * InitializeState records whether the constructor connected.
 */
using System;
using System.Net.Sockets;
using System.Text;
using AAComm.DiagnosticTools;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
	internal class SocketClient
	{
		private readonly Socket _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		/// <summary>
		/// This buffer is reused by every receive, and the next receive is posted only after a
		/// chunk has been copied into _Rx.
		/// </summary>
		private readonly byte[] _ByteBuff = new byte[100000];
		private StringBuilder _Rx;

		public Action<string> MessageReceivedEvent { get; set; }
		public Action<string> ErrorEvent { get; set; }
		public Action<string> CommunicatorClosedEvent { get; set; }
		public ConnectResult InitializeState { get; }

		/// <summary>
		/// Connection errors are not thrown: the socket is closed, InitializeState becomes
		/// FailSocketConnect, and communicatorClosedEvent is not stored.
		/// </summary>
		public SocketClient(Action<string> communicatorClosedEvent)
		{
			try
			{
				_Socket.NoDelay = true;
				_Socket.Connect(CommCommons.SocketIP, CommCommons.GetOS_SpecificSocketPort());
				BeginReceive(_Socket);
				CommunicatorClosedEvent = communicatorClosedEvent;
				InitializeState = ConnectResult.Success;
			}
			catch (Exception)
			{
				_Socket.Close();
				InitializeState = ConnectResult.FailSocketConnect;
			}
		}

		public void Send(string message)
		{
			if (!_Socket.Connected)
			{
				ErrorEvent?.Invoke("Socket not connected");
				return;
			}

			// Casts each char to a byte, keeping only its low 8 bits. Receiving maps each byte
			// straight back to a char.
			byte[] b = new byte[message.Length];
			for (int i = 0; i < b.Length; i++)
			{
				b[i] = (byte)message[i];
			}

			try
			{
				_Socket.Send(b, b.Length, SocketFlags.None);
			}
			catch (Exception ex)
			{
				ErrorEvent?.Invoke(ex.Message);
			}
		}

		public void Close()
		{
			try
			{
				_Socket.Shutdown(SocketShutdown.Both);
				_Socket.Close();
			}
			catch (ObjectDisposedException) { }
			catch (Exception) { }
		}


		private void BeginReceive(Socket sock)
		{
			if (!sock.Connected)
				return;
			try
			{
				sock.BeginReceive(_ByteBuff, 0, _ByteBuff.Length, SocketFlags.None, OnReceivedData, sock);
			}
			catch (SocketException ex)
			{
				HandleSocketException(ex);
			}
			catch (Exception ex)
			{
				ErrorEvent?.Invoke(ex.Message);
			}
		}

		/// <summary>
		/// Runs as the BeginReceive callback and re-arms the receive after each chunk. A read of
		/// zero bytes means the peer closed, which closes the socket and ends the loop.
		/// </summary>
		private void OnReceivedData(IAsyncResult ar)
		{
			var sock = (Socket)ar.AsyncState;
			if (!sock.Connected)
				return;
			int rxLen;
			try
			{
				rxLen = sock.EndReceive(ar);
			}
			catch (SocketException ex)
			{
				HandleSocketException(ex);
				return;
			}
			catch (Exception ex)
			{
				ErrorEvent?.Invoke(ex.Message);
				return;
			}

			if (rxLen <= 0)
			{
				Close();
				return;
			}

			if (_Rx == null)
				_Rx = new StringBuilder();

			for (int i = 0; i < rxLen; i++)
			{
				_Rx.Append((char)_ByteBuff[i]);
			}

			// Requires at least one character before the terminator. A reply split across chunks
			// is joined here because _Rx persists between callbacks.
			if (_Rx.Length > 2 && _Rx[_Rx.Length - 2] == '>' && _Rx[_Rx.Length - 1] == '\r')
			{
				var s = _Rx.ToString();
				_Rx.Clear();
				_Rx = null;
				MessageReceivedEvent?.Invoke(s);
			}
			BeginReceive(sock);
		}

		private void HandleSocketException(SocketException ex)
		{
			// Reports this error code as "AACommServerNotRunning" through CommunicatorClosedEvent
			// instead of ErrorEvent.
			if (ex.ErrorCode == 10054)
			{
				CommunicatorClosedEvent?.Invoke("AACommServerNotRunning");
				return;
			}
			ErrorEvent?.Invoke(ex.Message);
		}
	}
}
