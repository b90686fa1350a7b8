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
        public void AcceptedDevicesAreListedPerAccountCanBeNamedAndChosenAgain()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var form = await Gui.Window(service);
                    var page = Gui.Find<OperatorPage>(form, "OperatorPage");
                    string[] receiver = await service.Receiver();
                    var box = Gui.Find<TextBox>(form, "OperatorReceiverId");
                    var viewer = await Sessions.Accepted(form, service, receiver);
                    string stable = viewer.StableReceiverId;
                    viewer.Close();
                    Gui.Find<Button>(form, "NavRecent").PerformClick();
                    var list = Gui.Find<ListView>(form, "RecentDeviceList");
                    Assert.Equal(receiver[0], list.Items.Cast<ListViewItem>().Single().Text);
                    list.Items[0].Selected = true;
                    Gui.Find<Button>(form, "UseRecentDevice").PerformClick();
                    Assert.True(page.Visible);
                    Assert.Equal(receiver[0], box.Text);
                    int renamed = 0;
                    page.RecentPanel.DeviceNamesChanged += () => renamed++;
                    Gui.Find<Button>(form, "NavRecent").PerformClick();
                    Gui.Find<TextBox>(form, "RecentDeviceName").Text = "Caja 2";
                    Gui.Find<Button>(form, "RenameRecentDevice").PerformClick();
                    Assert.Equal(1, renamed);
                    Assert.Equal("Caja 2", box.Text);
                    Assert.Equal("Caja 2", list.Items[0].Text);
                    Gui.Find<Button>(form, "NavAssist").PerformClick();
                    Gui.Find<Button>(form, "RequestAccess").PerformClick();
                    await Gui.Until(() => Application.OpenForms.OfType<DesktopWindow>().Any(w => w != viewer), "the new viewer");
                    Assert.Equal(stable, Application.OpenForms.OfType<DesktopWindow>().Single(w => w != viewer).StableReceiverId);
                    Assert.Equal("requested", Wire.Str(await service.Call("GET", "v1/receiver", null, receiver[1]), "state"));
                    Gui.Find<Button>(Gui.Account(page), "SignOut").PerformClick();
                    await Gui.Until(() => !page.IsSignedIn && Gui.Find<Button>(Gui.Account(page), "SignIn").Enabled, "the sign-out");
                    Gui.Find<Button>(form, "NavRecent").PerformClick();
                    Assert.False(page.RecentPanel.Visible);
                    await Gui.SignIn(page, Service.Luis, Service.LuisKey);
                    Assert.True(page.RecentPanel.Visible);
                    Assert.Empty(list.Items);
                });
        }

        [Fact]
        public void TheHistorySurvivesARestartAndAnUnreadableOneGivesTheErrorTheOperatorHandles()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnelixBusiness", "recent-devices.bin");
            Gui.Run(() => {
                RecentDevices.Record("http://127.0.0.1:1/", Service.Ana, "stable-1", "AAAA-BBBB-CCCC");
                var restarted = new RecentDevicesPanel();
                restarted.SetAccount("http://127.0.0.1:1/", Service.Ana);
                Assert.Equal("AAAA-BBBB-CCCC", restarted.FindDevice("stable-1", null).Caption);
                Assert.Equal("stable-1", restarted.FindDevice(null, "AAAA-BBBB-CCCC").StableId);
                File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
                var error = Record.Exception(() => RecentDevices.Record("http://127.0.0.1:1/", Service.Ana, "stable-2", "DDDD-EEEE-FFFF"));
                Assert.True(error is CryptographicException || error is IOException, error == null ? "no error" : error.ToString());
                restarted.RefreshDevices();
                Assert.Equal("No se pudo leer el historial de equipos de este PC.", Gui.Find<Label>(restarted, "RecentDevicesEmpty").Text);
                File.Delete(file);
                return Task.FromResult(0);
            });
        }
    }
}
