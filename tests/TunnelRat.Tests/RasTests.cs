/*
 * Exercises Ras and Host against a phonebook written by Helpers: listing entries, telling VPN
 * entries apart by name and host, reading saved credentials, connecting, reading status and
 * addresses, hanging up, and pinging. xUnit builds the class anew for each test, so the
 * constructor rewrites the three-entry phonebook before every test and one test's phonebook edits
 * never reach another. Settings are chosen per test through Helpers.Settings, and all calls go
 * through the shared Ras.Instance. The tests that connect successfully hang up at the end.
 */
using System;
using Xunit;

namespace TunnelRat.Tests
{
	/// <summary>
	/// Ras and Host as the program calls them, through the stand-in for the Windows services.
	/// </summary>
	public class RasTests
	{
		public RasTests()
		{
			Helpers.Tray.ToString();
			Helpers.Phonebook(Helpers.Office, Helpers.Lab, Helpers.Modem);
		}

		[Fact]
		public void EntriesAreListedWithTheirKindAndHost()
		{
			// The order follows the order of the entries passed to Helpers.Phonebook in the
			// constructor.
			Assert.Equal(new[] { "Office VPN", "Lab VPN", "Dial-up" }, Ras.GetRasEntries());
			Assert.True(Ras.isVPNEntry("Lab VPN"));
			Assert.False(Ras.isVPNEntry("Dial-up"));
			// A name that is not in the phonebook gives false rather than an error.
			Assert.False(Ras.isVPNEntry("Nowhere"));
			Assert.True(Ras.isThisVPN("Lab VPN", "vpn.lab.test"));
			Assert.False(Ras.isThisVPN("Office VPN", "vpn.lab.test"));
			Ras.RASCREDENTIALS Creds = Ras.Instance.GetSavedCredentials("Lab VPN");
			Assert.Equal("bob", Creds.szUserName);
			Assert.Equal("hunter2", Creds.szPassword);
			Assert.Equal("LAB", Creds.szDomain);
			// An unknown entry gives a credentials struct whose dwSize is 0, not an exception.
			Assert.Equal(0u, Ras.Instance.GetSavedCredentials("Nowhere").dwSize);
		}

		[Fact]
		public void ConnectReportsTheLinkUntilItIsHungUp()
		{
			Helpers.Settings("Office VPN");
			Assert.Equal(Ras.state.CONNECTED, Ras.Instance.Connect("Office VPN"));
			Assert.Equal(Ras.state.CONNECTED, Ras.Instance.Status("Office VPN"));
			Assert.Equal("127.0.0.1", Ras.Instance.ServerIPAddress);
			Assert.Equal("127.0.0.2", Ras.IpAddress);
			Assert.Equal(new[] { "Office VPN" }, Ras.GetVPNList());
			// One device for each phonebook entry, in phonebook order, including the modem, while
			// GetVPNList holds only connected entries.
			Assert.Equal(new[] { "vpn", "vpn", "modem" }, Ras.GetVPNDevices());
			Ras.Instance.Disconnect("Office VPN");
			// After a hang-up, Status reports FAILED; no separate disconnected state is checked.
			Assert.Equal(Ras.state.FAILED, Ras.Instance.Status("Office VPN"));
			Assert.Empty(Ras.GetVPNList());

			// Another entry than the stored one is dialled with its own saved credentials.
			PersistentStorage.Instance.UseSavedCredentials = true;
			Assert.Equal(Ras.state.CONNECTED, Ras.Instance.Connect("Lab VPN"));
			Assert.Equal(new[] { "Lab VPN" }, Ras.GetVPNList());
			Assert.Equal("127.0.1.1", Ras.Instance.ServerIPAddress);
			Ras.Instance.Disconnect("Lab VPN");
		}

		[Fact]
		public void AWrongPasswordIsAnErrorAndAServerThatIsDownIsRetryable()
		{
			PersistentStorage UStor = Helpers.Settings("Office VPN");
			UStor.VPNPassword = "wrong";
			Assert.Equal(Ras.state.ERROR, Ras.Instance.Connect("Office VPN"));
			// LastError is built as the error code, " - ", then the message text.
			Assert.Equal("691 - The user name or password is not valid.", Ras.LastError);

			UStor.UseSavedCredentials = true;
			// The phonebook now holds only the office entry, marked offline. A down server gives
			// FAILED, which is retryable, while the bad password above gave ERROR.
			Helpers.Phonebook(Helpers.Office.Replace("Online=1", "Online=0"));
			Assert.Equal(Ras.state.FAILED, Ras.Instance.Connect("Office VPN"));
			Assert.StartsWith("678 - ", Ras.LastError);
			Assert.Empty(Ras.GetVPNList());
		}

		[Fact]
		public void PingAnswersForALiveServerOnlyAndAnEmptyHostIsTheVPNServer()
		{
			Helpers.Settings("Office VPN");
			Assert.Equal(Ras.state.CONNECTED, Ras.Instance.Connect("Office VPN"));
			Host host = new Host();
			Assert.True(host.Ping("127.0.1.1", 2000));
			// An empty host means the address of the VPN server that is connected.
			Assert.True(host.Ping("", 2000));
			Helpers.Phonebook(Helpers.Office.Replace("Online=1", "Online=0"), Helpers.Lab);
			// With the office entry marked offline, pinging the connected server fails while the
			// lab address still answers, so Ping follows the entry's Online flag and not the open
			// link.
			Assert.False(host.Ping("", 2000));
			Assert.True(host.Ping("127.0.1.1", 2000));
			Assert.False(host.Ping("no-such-host.invalid", 2000));
			Ras.Instance.Disconnect("Office VPN");
		}
	}
}
