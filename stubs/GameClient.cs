// Stand-in for the game client, which can't be had here: for each file name given it sends
// the client's login datagram to the game server's IP and port. No server needs to listen.
// Usage: GameClient.exe IP PORT FILENAME [FILENAME ...]
namespace FLConnectionMon.Stubs
{
	using System;
	using System.Net.Sockets;
	using System.Text;

	public class GameClient
	{
		static void Main(string[] args) {
			for (int i = 2; i < args.Length; i++)
				SendLogin(args[0], int.Parse(args[1]), args[i]);
		}

		/// <summary>
		/// Sends a 22-byte payload: bytes 4, 5, 6 are 6, 3, 14 and bytes 8 to 21 hold the file
		/// name as UTF-16LE, so up to 7 characters; every other byte is 0.
		/// </summary>
		public static void SendLogin(string ip, int port, string fileName) {
			byte[] payload = new byte[22];
			payload[4] = 6;
			payload[5] = 3;
			payload[6] = 14;
			byte[] name = Encoding.Unicode.GetBytes(fileName);
			Array.Copy(name, 0, payload, 8, Math.Min(name.Length, 14));
			using (UdpClient client = new UdpClient())
				client.Send(payload, payload.Length, ip, port);
		}
	}
}
