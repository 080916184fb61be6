namespace FLConnectionMon
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Receives every UDP datagram sent to one local address, IP header included, and raises
	/// PacketArrival for each while KeepRunning is true.
	/// </summary>
	public class RawSocket
	{
		private Socket mainSocket;
		private byte[] receiveBuffer = new byte[65535];
		public bool KeepRunning;

		public delegate void PacketArrivedEventHandler(object sender, PacketArrivedEventArgs e);
		public event PacketArrivedEventHandler PacketArrival;

		public void CreateAndBindSocket(string IP) {
			// A raw socket for protocol 0 is refused on Linux; one for UDP sees every UDP datagram.
			mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
			mainSocket.Bind(new IPEndPoint(IPAddress.Parse(IP), 0));
		}

		public void Run() {
			mainSocket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), null);
		}

		private void OnReceive(IAsyncResult ar) {
			int received = mainSocket.EndReceive(ar);
			if (!KeepRunning) {
				mainSocket.Close();
				return;
			}
			byte[] packet = new byte[received];
			Array.Copy(receiveBuffer, packet, received);
			if (PacketArrival != null)
				PacketArrival(this, new PacketArrivedEventArgs(packet));
			Run();
		}

		public class PacketArrivedEventArgs : EventArgs
		{
			public byte[] ReceiveBuffer;
			public string Protocol;
			public string OriginationAddress;
			public string DestinationAddress;
			public string DestinationPort;
			public int MessageLength;

			public PacketArrivedEventArgs(byte[] packet) {
				ReceiveBuffer = packet;
				GCHandle handle = GCHandle.Alloc(packet, GCHandleType.Pinned);
				IPHeader header = (IPHeader)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(IPHeader));
				handle.Free();

				// The header's multi-byte fields are in network byte order.
				int headerLength = (header.ip_verlen & 0x0F) * 4;
				MessageLength = (ushort)IPAddress.NetworkToHostOrder((short)header.ip_totallength) - headerLength;
				Protocol = header.ip_protocol == (byte)ProtocolType.Udp ? "UDP:" : header.ip_protocol + ":";
				OriginationAddress = new IPAddress(header.ip_srcaddr).ToString();
				DestinationAddress = new IPAddress(header.ip_destaddr).ToString();
				DestinationPort = ((packet[headerLength + 2] << 8) | packet[headerLength + 3]).ToString();
			}
		}
	}
}
