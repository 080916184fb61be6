using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using FLConnectionMon;
using FLConnectionMon.Stubs;
using Xunit;

// Every form's raw socket sees all loopback UDP, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MonitorTests
{
	const string Server = "127.0.0.1";

	static T Find<T>(Form form, string name) where T : Control {
		return (T)form.Controls.Find(name, true)[0];
	}

	// Pumps the window's messages until the condition holds or two seconds pass.
	static bool WaitFor(Func<bool> condition) {
		DateTime end = DateTime.Now.AddSeconds(2);
		while (!condition() && DateTime.Now < end) {
			Application.DoEvents();
			Thread.Sleep(20);
		}
		return condition();
	}

	static Form1 StartedForm(string port, bool resolveNames = false) {
		Form1 form = new Form1();
		form.Show();
		Find<CheckBox>(form, "chkAccountsXML").Checked = resolveNames;
		Find<TextBox>(form, "txtServerIP").Text = Server;
		Find<TextBox>(form, "txtServerPort").Text = port;
		Find<Button>(form, "btnStart").PerformClick();
		return form;
	}

	static ListView.ListViewItemCollection Rows(Form form) {
		return Find<ListView>(form, "lvConnections").Items;
	}

	[Fact]
	public void StartShowsTheWindowWithItsDefaults() {
		using (Form1 form = new Form1()) {
			form.Show();
			Assert.Equal("FL Connection Monitor 1.0", form.Text);
			Assert.Equal(32, form.Icon.Width);
			Assert.NotEqual("", Find<TextBox>(form, "txtServerIP").Text);
			Assert.Equal("2302", Find<TextBox>(form, "txtServerPort").Text);
			Assert.Equal("Stopped", Find<StatusBar>(form, "sbStatus").Text);
		}
	}

	[Fact]
	public void StartListsEachLoginOnceAndStopEndsIt() {
		using (Form1 form = StartedForm("2302")) {
			Assert.False(Find<TextBox>(form, "txtServerIP").Enabled);
			Assert.Equal("Running...", Find<StatusBar>(form, "sbStatus").Text);

			GameClient.SendLogin(Server, 2302, "abc1234");
			GameClient.SendLogin(Server, 2302, "abc1234");
			using (UdpClient other = new UdpClient())
				other.Send(new byte[22], 22, Server, 2302);
			GameClient.SendLogin(Server, 2302, "xyz");
			Assert.True(WaitFor(() => Rows(form).Count == 2));
			Assert.Equal(Server, Rows(form)[0].SubItems[0].Text);
			Assert.Equal("abc1234", Rows(form)[0].SubItems[1].Text);
			Assert.Equal("xyz", Rows(form)[1].SubItems[1].Text);

			Find<Button>(form, "btnStop").PerformClick();
			Assert.True(Find<TextBox>(form, "txtServerIP").Enabled);
			Assert.Equal("Stopped", Find<StatusBar>(form, "sbStatus").Text);
			GameClient.SendLogin(Server, 2302, "late");
			Assert.False(WaitFor(() => Rows(form).Count > 2));
		}
	}

	[Fact]
	public void ServerPortFiltersLoginsOnlyWhenGiven() {
		using (Form1 form = StartedForm("2302")) {
			GameClient.SendLogin(Server, 2303, "other");
			GameClient.SendLogin(Server, 2302, "given");
			Assert.True(WaitFor(() => Rows(form).Count == 1));
			Assert.Equal("given", Rows(form)[0].SubItems[1].Text);
			Find<Button>(form, "btnStop").PerformClick();
		}
		using (Form1 form = StartedForm("")) {
			GameClient.SendLogin(Server, 2303, "any");
			Assert.True(WaitFor(() => Rows(form).Count == 1));
			Find<Button>(form, "btnStop").PerformClick();
		}
	}

	// An empty Server Port takes DataArrival's other branch, which does its own lookup.
	[Theory, InlineData("2302"), InlineData("")]
	public void ResolveNamesLooksEachFileNameUpInAccountsXml(string port) {
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, "accounts.xml"), "<Characters>" +
			"<Character FileName=\"abcdefg\" Name=\"Alice\" />" +
			"<Character FileName=\"dup\" Name=\"Bob\" /><Character FileName=\"dup\" Name=\"Carol\" />" +
			"</Characters>");
		string before = Environment.CurrentDirectory;
		Environment.CurrentDirectory = folder;
		try {
			using (Form1 form = StartedForm(port, true)) {
				GameClient.SendLogin(Server, 2302, "abcdefg");
				GameClient.SendLogin(Server, 2302, "dup");
				GameClient.SendLogin(Server, 2302, "none");
				Assert.True(WaitFor(() => Rows(form).Count == 3));
				Assert.Equal("Alice", Rows(form)[0].SubItems[2].Text);
				Assert.Equal("Bob,Carol,", Rows(form)[1].SubItems[2].Text);
				Assert.Equal("", Rows(form)[2].SubItems[2].Text);

				File.WriteAllText("accounts.xml", "<Characters>");
				GameClient.SendLogin(Server, 2302, "broken");
				Assert.True(WaitFor(() => Rows(form).Count == 4));
				Assert.NotEqual("", Rows(form)[3].SubItems[2].Text);
				Find<Button>(form, "btnStop").PerformClick();
			}
		}
		finally {
			Environment.CurrentDirectory = before;
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public void RawSocketDescribesEachDatagram() {
		RawSocket socket = new RawSocket();
		socket.CreateAndBindSocket(Server);
		RawSocket.PacketArrivedEventArgs seen = null;
		socket.PacketArrival += (sender, e) => { if (e.DestinationPort == "2399") seen = e; };
		socket.KeepRunning = true;
		socket.Run();
		using (UdpClient client = new UdpClient())
			client.Send(new byte[] { 1, 2, 3 }, 3, Server, 2399);
		Assert.True(WaitFor(() => seen != null));
		socket.KeepRunning = false;
		Assert.Equal("UDP:", seen.Protocol);
		Assert.Equal(Server, seen.OriginationAddress);
		Assert.Equal(Server, seen.DestinationAddress);
		Assert.Equal(11, seen.MessageLength);
		Assert.Equal(new byte[] { 1, 2, 3 }, new[] { seen.ReceiveBuffer[28], seen.ReceiveBuffer[29], seen.ReceiveBuffer[30] });
	}
}
