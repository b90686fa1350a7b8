using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BridaRel.Tests
{
    public class AccountTests
    {
        [Fact]
        public void SignInListsTheOfferedCompaniesAndAWrongCredentialStaysSignedOut()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var form = new PortableForm(service.Url);
                    form.Show();
                    var page = Gui.Find<OperatorPage>(form, "OperatorPage");
                    Gui.Find<Button>(form, "OpenAccount").PerformClick();
                    Form dialog = Gui.Account(page);
                    Gui.Find<TextBox>(dialog, "OperatorEmail").Text = Service.Luis;
                    Gui.Find<TextBox>(dialog, "OperatorCredential").Text = "piloto-luis-incorrecta";
                    Gui.Find<Button>(dialog, "SignIn").PerformClick();
                    var status = Gui.Find<Label>(dialog, "AccountStatus");
                    await Gui.Until(() => status.Text.StartsWith("No se pudo validar"), "the refusal");
                    Assert.False(page.IsSignedIn);
                    await Gui.SignIn(page, Service.Luis, Service.LuisKey);
                    var companies = Gui.Find<ComboBox>(dialog, "OperatorCompany").Items.Cast<object>().Select(o => o.ToString());
                    Assert.Equal(new[] { "Soporte Sur", "Taller Este" }, companies);
                    Assert.Equal("Mi cuenta, " + Service.Luis, Gui.Find<Button>(form, "OpenAccount").AccessibleName);
                });
        }

        [Fact]
        public void SignOutClosesTheLoginOnTheServiceAndEveryViewer()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var page = await Gui.Operator(service, Service.Ana, Service.AnaKey);
                    string other = (await service.Login(Service.Ana, Service.AnaKey))[0];
                    Gui.Find<TextBox>(page, "OperatorReceiverId").Text = (await service.Receiver())[0];
                    Gui.Find<Button>(page, "RequestAccess").PerformClick();
                    await Gui.Until(() => Gui.Open("DesktopWindow") != null, "the viewer");
                    Gui.Find<Button>(Gui.Account(page), "SignOut").PerformClick();
                    await Gui.Until(() => Gui.Find<Label>(page, "OperatorStatus").Text == "Sesión cerrada.", "the sign-out");
                    Assert.False(page.IsSignedIn);
                    Assert.Null(Gui.Open("DesktopWindow"));
                    Assert.Single(Wire.Rows(await service.Call("GET", "v1/device-logins", null, other), "deviceLogins"));
                    Assert.Empty(Wire.Rows(await service.Call("GET", "v1/remote-sessions", null, other), "remoteSessions"));
                });
        }

        [Fact]
        public void AccountListsThisDeviceAndClosesAnotherLoginAndASession()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var page = await Gui.Operator(service, Service.Ana, Service.AnaKey);
                    string other = (await service.Login(Service.Ana, Service.AnaKey))[0];
                    await service.Call("POST", "v1/requests", new { receiverId = (await service.Receiver())[0], membershipId = "m-ana-norte" }, other);
                    Gui.Find<Button>(Gui.Account(page), "ShowAccountUsage").PerformClick();
                    Form usage = Gui.Open("AccountUsage");
                    var devices = Gui.Find<ListView>(usage, "AccountDeviceList");
                    var sessions = Gui.Find<ListView>(usage, "AccountSessionList");
                    await Gui.Until(() => devices.Items.Count == 2 && sessions.Items.Count == 1, "the lists");
                    Assert.Equal("Otro PC", sessions.Items[0].SubItems[1].Text);
                    sessions.Items[0].Selected = true;
                    Task answered = Gui.Answer(DialogResult.Yes);
                    Gui.Find<Button>(usage, "ReleaseAccountSession").PerformClick();
                    await answered;
                    await Gui.Until(() => sessions.Items.Count == 0 && Gui.Find<Button>(usage, "RefreshAccount").Enabled, "the closed session");
                    Assert.Equal(new[] { "Este equipo", "" }, devices.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).OrderByDescending(t => t));
                    devices.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == "").Selected = true;
                    answered = Gui.Answer(DialogResult.Yes);
                    Gui.Find<Button>(usage, "RevokeAccountDevice").PerformClick();
                    await answered;
                    await Gui.Until(() => devices.Items.Count == 1, "the closed login");
                    Assert.Equal("Este equipo", devices.Items[0].SubItems[2].Text);
                });
        }

        [Fact]
        public void RequestsKeepTheirLimitsAndFormat()
        {
            using (var service = new Service())
                Gui.Run(async () => {
                    var page = await Gui.Operator(service, Service.Luis, Service.LuisKey);
                    var box = Gui.Find<TextBox>(page, "OperatorReceiverId");
                    var status = Gui.Find<Label>(page, "OperatorStatus");
                    var request = Gui.Find<Button>(page, "RequestAccess");
                    box.Text = "12345";
                    request.PerformClick();
                    Assert.Equal("Introduce los 12 caracteres del ID que aparece en el otro equipo.", status.Text);
                    box.Text = "abcdabcdabcd";
                    request.PerformClick();
                    await Gui.Until(() => request.Enabled && status.Text.StartsWith("El receptor no está disponible"), "the unknown receiver");
                    Assert.Equal("ABCD-ABCD-ABCD", box.Text);
                    // Another device of the account holds one session, so the third from this one
                    // reaches the account's limit of three.
                    string other = (await service.Login(Service.Luis, Service.LuisKey))[0];
                    await service.Call("POST", "v1/requests", new { receiverId = (await service.Receiver())[0], membershipId = "m-luis-sur" }, other);
                    string first = (await service.Receiver())[0], third = (await service.Receiver())[0];
                    foreach (string code in new[] { first, (await service.Receiver())[0], third })
                    {
                        box.Text = code;
                        request.PerformClick();
                        await Gui.Until(() => request.Enabled, "the request");
                    }
                    Assert.Equal("La cuenta ya tiene tres conexiones abiertas. Cierra una y vuelve a intentarlo.", status.Text);
                    // Once the other device lets its session go, this one holds three viewers and
                    // refuses a fourth itself.
                    string held = Wire.Str(Wire.Rows(await service.Call("GET", "v1/remote-sessions", null, other), "remoteSessions").Single(r => Wire.Str(r, "deviceName") == "Otro PC"), "sessionId");
                    await service.Call("DELETE", "v1/remote-sessions/" + held, null, other);
                    request.PerformClick();
                    await Gui.Until(() => Application.OpenForms.OfType<DesktopWindow>().Count() == 3, "the third viewer");
                    box.Text = (await service.Receiver())[0];
                    request.PerformClick();
                    Assert.Equal("Este visor ya tiene tres solicitudes o conexiones. Cierra una para solicitar otro equipo.", status.Text);
                    // Asking again for an open viewer brings it forward instead of opening another.
                    box.Text = first;
                    request.PerformClick();
                    Assert.Equal(3, Application.OpenForms.OfType<DesktopWindow>().Count());
                });
        }
    }
}
