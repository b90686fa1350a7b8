/*
 * UI tests that drive a PortableForm on the GUI thread through Gui.Run. They check that a loopback
 * service address gets a server button and a "Servidor local" label on the rail, and that a
 * narrower window shrinks the rail column. They also check that the settings dialog stays open on
 * a rejected address and that new receivers then use the accepted one. Configure starts before the
 * click that opens the dialog so it can wait for the dialog and then fill it in.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BridaRel.Tests
{
    public class StartTests
    {
        static string RailServer(Form form)
        {
            // The rail is the parent of the NavServer button; Single throws unless exactly one
            // control has that name.
            Control rail = form.Controls.Find("NavServer", true).Single().Parent;
            // Reads the private server field by reflection, so renaming that field breaks this
            // helper.
            return (string)typeof(BrandRail).GetField("server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rail);
        }

        [Fact]
        public void LoopbackServiceShowsServerSettingsAndNarrowWindowsGetTheCompactRail()
        {
            Gui.Run(async () => {
                var form = new PortableForm("http://127.0.0.1:5999/");
                form.Show();
                await Task.Yield();
                Assert.True(Gui.Find<Button>(form, "NavServer").Visible);
                Assert.Equal("Servidor local", RailServer(form));
                var layout = Gui.Find<TableLayoutPanel>(form, "ShellLayout");
                // The column width is saved before resizing so the narrower window can be compared
                // against it.
                float wide = layout.ColumnStyles[0].Width;
                form.Width = 600;
                Assert.True(layout.ColumnStyles[0].Width < wide);
                // A form built with ServiceAddress.Default has no NavServer button at all.
                Assert.Empty(new PortableForm(ServiceAddress.Default).Controls.Find("NavServer", true));
            });
        }

        [Fact]
        public void ServerSettingsKeepTheAddressOnABadOneAndNewConnectionsUseAGoodOne()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var form = new PortableForm("http://127.0.0.1:9/");
                    form.Show();
                    Task driver = Configure(service.Url);
                    Gui.Find<Button>(form, "NavServer").PerformClick();
                    await driver;
                    Assert.Equal("Servidor local", RailServer(form));
                    Gui.Find<Button>(form, "NavReceive").PerformClick();
                    Gui.Find<Button>(form, "startReceiver").PerformClick();
                    await Gui.Until(() => Gui.Find<TextBox>(form, "receiverId").TextLength > 0, "an ID from the new server");
                });
        }

        static async Task Configure(string good)
        {
            await Gui.Until(() => Gui.Open("ServerSettingsDialog") != null, "the settings dialog");
            Form dialog = Gui.Open("ServerSettingsDialog");
            var address = Gui.Find<TextBox>(dialog, "ServerAddress");
            address.Text = "http://example.com/";
            var apply = (Button)dialog.AcceptButton;
            // The reply to the next message box is set up before the click that raises it.
            Task closed = Gui.Answer(DialogResult.OK);
            apply.PerformClick();
            await closed;
            // The dialog stays visible after the bad address is answered with OK.
            Assert.True(dialog.Visible);
            address.Text = good;
            apply.PerformClick();
        }
    }
}
