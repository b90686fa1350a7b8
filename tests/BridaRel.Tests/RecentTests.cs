/*
 * Tests of the per-account history of receivers reached. In the first test a window assists its
 * own receiver. The history then lists that code only under the signed-in account, a rename raises
 * DeviceNamesChanged once, and Use fills the operator box with the name and still reaches the same
 * stable receiver. The second test writes through RecentDevices.Record, reads back through a new
 * panel as after a restart, then corrupts the protected file to check the panel's message.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BridaRel.Tests
{
    public class RecentTests
    {
        [Fact]
        public void AcceptedDevicesAreListedPerAccountCanBeNamedAndReachTheSameReceiverAgain()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    // The window assists itself: its own receiver activates and answers.
                    var form = await Gui.Window(service);
                    var page = Gui.Find<OperatorPage>(form, "OperatorPage");
                    var box = Gui.Find<TextBox>(form, "OperatorReceiverId");
                    var id = Gui.Find<TextBox>(form, "receiverId");
                    var who = Gui.Find<Label>(form, "requestedBy");
                    Gui.Find<Button>(form, "NavReceive").PerformClick();
                    Gui.Find<Button>(form, "startReceiver").PerformClick();
                    await Gui.Until(() => id.TextLength > 0, "the ID");
                    string code = id.Text;
                    Gui.Find<Button>(form, "NavAssist").PerformClick();
                    box.Text = code;
                    Gui.Find<Button>(form, "RequestAccess").PerformClick();
                    // The receiver shows the requesting account and its label, which proves the
                    // request arrived.
                    await Gui.Until(() => who.Text == Service.Ana + " · Clínica Norte", "the request");
                    var viewer = Application.OpenForms.OfType<DesktopWindow>().Single();
                    Gui.Find<Button>(form, "NavReceive").PerformClick();
                    Gui.Find<Button>(form, "approveView").PerformClick();
                    await Gui.Until(() => viewer.SessionId != null, "the session");
                    // The stable id is kept to compare with the second request to the same
                    // machine.
                    string stable = viewer.StableReceiverId;
                    viewer.Close();
                    // Closing the viewer ends the session, and the receiver clears its ID in
                    // response.
                    await Gui.Until(() => id.TextLength == 0, "the end of the session");
                    Gui.Find<Button>(form, "startReceiver").PerformClick();
                    await Gui.Until(() => id.TextLength > 0, "the ID again");
                    // Restarting reception on the same machine must give back the same code.
                    Assert.Equal(code, id.Text);
                    Gui.Find<Button>(form, "NavRecent").PerformClick();
                    var list = Gui.Find<ListView>(form, "RecentDeviceList");
                    // One accepted session yields exactly one history row, captioned with the
                    // code.
                    Assert.Equal(code, list.Items.Cast<ListViewItem>().Single().Text);
                    list.Items[0].Selected = true;
                    int renamed = 0;
                    page.RecentPanel.DeviceNamesChanged += () => renamed++;
                    var name = Gui.Find<TextBox>(form, "RecentDeviceName");
                    name.Text = "Caja 2";
                    Gui.Find<Button>(form, "RenameRecentDevice").PerformClick();
                    // The rename raised the event exactly once, and synchronously within
                    // PerformClick.
                    Assert.Equal(1, renamed);
                    Assert.Equal("Caja 2", list.Items[0].Text);
                    Gui.Find<Button>(form, "UseRecentDevice").PerformClick();
                    // Use switches to the operator page and puts the name, not the code, into the
                    // box.
                    Assert.True(page.Visible);
                    Assert.Equal("Caja 2", box.Text);
                    Gui.Find<Button>(form, "RequestAccess").PerformClick();
                    await Gui.Until(() => who.Text == Service.Ana + " · Clínica Norte", "the request to the same receiver");
                    // The new viewer, distinguished from the first, must reach the same stable
                    // receiver although the box held only the name.
                    Assert.Equal(stable, Application.OpenForms.OfType<DesktopWindow>().Single(w => w != viewer).StableReceiverId);
                    Gui.Find<Button>(Gui.Account(page), "SignOut").PerformClick();
                    // Waits both for the sign-out and for SignIn to be enabled again.
                    await Gui.Until(() => !page.IsSignedIn && Gui.Find<Button>(Gui.Account(page), "SignIn").Enabled, "the sign-out");
                    Gui.Find<Button>(form, "NavRecent").PerformClick();
                    // The history panel stays hidden while nobody is signed in.
                    Assert.False(page.RecentPanel.Visible);
                    await Gui.SignIn(page, Service.Luis, Service.LuisKey);
                    Assert.True(page.RecentPanel.Visible);
                    // After the other account signs in, the list and the name box are empty,
                    // because the history is kept per account.
                    Assert.Empty(list.Items);
                    Assert.Equal("", name.Text);
                });
        }

        [Fact]
        public void TheHistorySurvivesARestartAndAnUnreadableOneGivesTheErrorTheOperatorHandles()
        {
            // The history file is under the local application data folder. The test writes and
            // deletes it directly, so it shares the file with the program run as the same user.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnelixBusiness", "recent-devices.bin");
            // The body is synchronous, wrapped in a completed task so it still runs on the UI
            // thread.
            Gui.Run(() => {
                RecentDevices.Record("http://127.0.0.1:1/", Service.Ana, "stable-1", "AAAA-BBBB-CCCC");
                // A new panel set to the same URL and account stands in for a restart. It must
                // find the entry both by stable id and by code.
                var restarted = new RecentDevicesPanel();
                restarted.SetAccount("http://127.0.0.1:1/", Service.Ana);
                Assert.Equal("AAAA-BBBB-CCCC", restarted.FindDevice("stable-1", null).Caption);
                Assert.Equal("stable-1", restarted.FindDevice(null, "AAAA-BBBB-CCCC").StableId);
                // Replaces the history with four bytes that are not protected data.
                File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
                var error = Record.Exception(() => RecentDevices.Record("http://127.0.0.1:1/", Service.Ana, "stable-2", "DDDD-EEEE-FFFF"));
                // Either exception type passes. The failure message shows the actual exception, or
                // "no error" when nothing was thrown.
                Assert.True(error is CryptographicException || error is IOException, error == null ? "no error" : error.ToString());
                restarted.RefreshDevices();
                Assert.Equal("No se pudo leer el historial de equipos de este PC.", Gui.Find<Label>(restarted, "RecentDevicesEmpty").Text);
                File.Delete(file);
                // A history that decrypts but is not a device list is handled the same way.
                restarted.RefreshDevices();
                // Uses CurrentUser scope and no entropy, under which the content decrypts, as the
                // comment above relies on.
                File.WriteAllBytes(file, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes("no es una lista"), null, DataProtectionScope.CurrentUser));
                restarted.RefreshDevices();
                Assert.Equal("No se pudo leer el historial de equipos de este PC.", Gui.Find<Label>(restarted, "RecentDevicesEmpty").Text);
                // The file is deleted again so later runs start without a history.
                File.Delete(file);
                return Task.FromResult(0);
            });
        }
    }
}
