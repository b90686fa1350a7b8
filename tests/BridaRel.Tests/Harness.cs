/*
 * Test harness shared by the test classes. Service starts the stub service script as a python3
 * child process for one test and wraps the program's Wire for direct calls. Gui owns one STA
 * thread that runs a Windows Forms message loop and posts each test body onto it. Sessions and
 * RecordingDesktop build on both: one reaches an accepted session, the other records receiver
 * clicks. A test builds a Service in a using block and passes an async body to Gui.Run, which
 * signs in through the real account dialog and drives controls by name. Gui's state is static for
 * the whole run, and every form still open when a body ends is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaRel.Tests
{
    /// <summary>The service replacement of stubs/service, on a free port of 127.0.0.1, for one test.</summary>
    sealed class Service : IDisposable
    {
        /// <summary>
        /// Two account emails and their keys. The tests use them for sign-in through the dialog and
        /// for direct device logins.
        /// </summary>
        public const string Ana = "ana@clinica.example", AnaKey = "piloto-ana-7Q2m-9xLr";
        public const string Luis = "luis@soporte.example", LuisKey = "piloto-luis-4Kd8-Zp3w";
        /// <summary>
        /// The child interpreter runs the stub script. It lives until Dispose kills it.
        /// </summary>
        readonly Process process;
        /// <summary>
        /// Base URL of the stub, taken from the first line the child prints.
        /// </summary>
        public readonly string Url;

        public Service()
        {
            // Walks up from the test binary's folder until an ancestor holds the stub script. If
            // none does, the path eventually becomes null and Path.Combine throws.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs/service/server.py"))) root = Path.GetDirectoryName(root);
            // With port 0 the OS chooses a free port. The -u flag makes Python write output
            // unbuffered, so the announcement line arrives at once.
            process = Process.Start(new ProcessStartInfo("python3", "-u stubs/service/server.py --port 0") {
                WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard error is redirected and drained into an empty handler. This keeps the child
            // from stalling on a full pipe, and the text is discarded.
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            // Blocks until the child prints its first line, then takes the second space-separated
            // token as the URL. A line with no space throws IndexOutOfRangeException.
            Url = process.StandardOutput.ReadLine().Split(' ')[1];
        }

        /// <summary>A device login made straight through the program's Wire: its token and id.</summary>
        public async Task<string[]> Login(string email, string key, string installation = null)
        {
            using (Wire api = new Wire(Url))
            {
                // The installation id is a fresh GUID unless one is passed, and another fresh GUID
                // is the call's last argument. The result's deviceToken and loginId become
                // elements 0 and 1.
                var created = await api.Call("POST", "v1/device-logins", new { email, deviceName = "Otro PC", installationId = installation ?? Guid.NewGuid().ToString() }, key, Guid.NewGuid().ToString());
                return new[] { Wire.Str(created, "deviceToken"), Wire.Str(created, "loginId") };
            }
        }

        /// <summary>
        /// Each call uses a new Wire, disposed afterwards. A service error reaches the caller as
        /// the exception Wire throws; ReceiverTests checks this as ApiException with its code and
        /// message.
        /// </summary>
        public async Task<Dictionary<string, object>> Call(string method, string path, object payload, string token)
        {
            using (Wire api = new Wire(Url)) return await api.Call(method, path, payload, token);
        }

        /// <summary>A receiver registered straight on the service: its code and token.</summary>
        public async Task<string[]> Receiver()
        {
            // Posted without a token, with a random receiverKey. Element 0 is the code an operator
            // types, and element 1 is the token that Sessions.Accepted later uses to read and
            // answer requests.
            var created = await Call("POST", "v1/receivers", new { receiverKey = Guid.NewGuid().ToString() }, null);
            return new[] { Wire.Str(created, "receiverId"), Wire.Str(created, "receiverToken") };
        }

        /// <summary>
        /// Kill throws InvalidOperationException when the child has already exited. That exception
        /// is swallowed, so the handle is still released.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
    }

    /// <summary>
    /// One UI thread with a message loop for the whole run; each test body runs on it, so the
    /// program's awaits come back to it as they do in the program.
    /// </summary>
    static class Gui
    {
        /// <summary>
        /// Set once by the static constructor. Every Run posts onto it.
        /// </summary>
        static readonly SynchronizationContext context;
        /// <summary>
        /// Latest exception caught by Application.ThreadException. Run reads it and clears it after
        /// each body.
        /// </summary>
        static Exception unhandled;

        static Gui()
        {
            SynchronizationContext made = null;
            var ready = new ManualResetEventSlim();
            // The thread is a background thread, so the loop never keeps the test process alive.
            // Application.Run pumps messages on it until the process ends.
            var thread = new Thread(() => {
                // CatchException sends exceptions from UI event handlers to ThreadException
                // instead of ending the loop. The handler keeps only the most recent one.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => unhandled = e.Exception;
                // Creating a control on this thread installs the Windows Forms synchronization
                // context. The fallback covers the case where none was installed.
                new Control().CreateControl();
                made = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(made);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // STA is required for the clipboard calls the tests make, such as Clipboard.GetText.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until the thread has published its context, so context is never read as null.
            ready.Wait();
            context = made;
        }

        /// <summary>
        /// Blocks the test thread until the posted body finishes or the timeout passes. A failure
        /// in the body is rethrown by Wait wrapped in an AggregateException.
        /// </summary>
        public static void Run(Func<Task> body, int seconds = 120)
        {
            var done = new TaskCompletionSource<bool>();
            context.Post(async delegate {
                try { await body(); done.TrySetResult(true); }
                catch (Exception ex) { done.TrySetException(ex); }
                finally { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); }
            }, null);
            // On timeout only Run throws; the body may still be running on the UI thread.
            if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("The test did not finish.");
            // An exception swallowed by the UI loop while the body ran fails the test, even if the
            // body itself completed.
            Exception error = unhandled; unhandled = null;
            if (error != null) throw new InvalidOperationException("Unhandled on the UI thread", error);
        }

        /// <summary>
        /// Polls every 50 ms. Awaits resume on the UI thread, so the condition reads controls from
        /// their own thread. With the 20 s default, about 400 checks run before the timeout.
        /// </summary>
        public static async Task Until(Func<bool> condition, string what, int milliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Waited for " + what);
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Searches all descendants and requires exactly one match; none or several throws from
        /// Single.
        /// </summary>
        public static T Find<T>(Control root, string name) where T : Control { return (T)root.Controls.Find(name, true).Single(); }

        /// <summary>
        /// Returns the last visible, undisposed form with that Name, or null.
        /// </summary>
        public static Form Open(string name) { return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Name == name && f.Visible && !f.IsDisposed); }

        /// <summary>Answers the message box that the next step shows.</summary>
        public static async Task Answer(DialogResult result)
        {
            // The box is recognised by its runtime type name, not by its title.
            await Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm"), "the message box");
            Form box = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "MessageBoxForm");
            // Matches the button caption to the enum name, so DialogResult.Yes needs a button
            // captioned "Yes". If none matches, the box is just closed.
            Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == result.ToString());
            if (button != null) button.PerformClick(); else box.Close();
        }

        public static Button Button(Control root, string text)
        {
            // Depth-first: first root's own buttons, then each child in order. Returns null when
            // nothing matches.
            return root.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
                ?? root.Controls.Cast<Control>().Select(c => Button(c, text)).FirstOrDefault(b => b != null);
        }

        public static void ClickAt(Control control, MouseButtons button, int x, int y)
        {
            // Invokes the protected OnMouseClick so MouseClick handlers run at the given client
            // coordinates without a real mouse.
            typeof(Control).GetMethod("OnMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(control, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        public static Form Host(Control page)
        {
            // A fixed client size keeps layouts and image scaling the same on each run.
            var form = new Form { ClientSize = new System.Drawing.Size(900, 700) };
            form.Controls.Add(page);
            form.Show();
            return form;
        }

        public static Form Account(OperatorPage page)
        {
            page.OpenAccount();
            // Returns null if OpenAccount left no visible form named OperatorAccount. SignIn would
            // then fail in Find.
            return Open("OperatorAccount");
        }

        /// <summary>An operator page on a form of its own, signed in.</summary>
        public static async Task<OperatorPage> Operator(Service service, string email, string key)
        {
            // The page reads the URL through a delegate whenever it needs it.
            var page = new OperatorPage(() => service.Url);
            Host(page);
            await SignIn(page, email, key);
            return page;
        }

        /// <summary>The program's window on the service, shown, with ana signed in.</summary>
        public static async Task<PortableForm> Window(Service service)
        {
            var form = new PortableForm(service.Url);
            form.Show();
            await SignIn(Find<OperatorPage>(form, "OperatorPage"), Service.Ana, Service.AnaKey);
            return form;
        }

        public static async Task SignIn(OperatorPage page, string email, string key)
        {
            // Fills the dialog by control name, clicks SignIn and waits up to 20 s for IsSignedIn.
            Form dialog = Account(page);
            Find<TextBox>(dialog, "OperatorEmail").Text = email;
            Find<TextBox>(dialog, "OperatorCredential").Text = key;
            Find<Button>(dialog, "SignIn").PerformClick();
            await Until(() => page.IsSignedIn, "the sign-in");
        }
    }

    static class Sessions
    {
        /// <summary>
        /// The operator asks for a receiver registered straight on the service, which accepts
        /// view only; the viewer once the session is active.
        /// </summary>
        public static async Task<DesktopWindow> Accepted(Control root, Service service, string[] receiver)
        {
            Gui.Find<TextBox>(root, "OperatorReceiverId").Text = receiver[0];
            Gui.Find<Button>(root, "RequestAccess").PerformClick();
            // The viewer is the newest open window for this code that has not ended.
            Func<DesktopWindow> viewer = () => Application.OpenForms.OfType<DesktopWindow>().LastOrDefault(w => !w.Ended && w.ReceiverId == receiver[0]);
            await Gui.Until(() => viewer() != null, "the viewer");
            // The test plays the receiver directly: it reads the pending request with the receiver
            // token and approves view only.
            var request = await service.Call("GET", "v1/receiver", null, receiver[1]);
            await service.Call("POST", "v1/receiver/answer", new { requestId = Wire.Str(request, "requestId"), approved = true, controlAllowed = false }, receiver[1]);
            // SessionId appears once the viewer learns of the approval, which can lag behind the
            // answer call.
            await Gui.Until(() => viewer().SessionId != null, "the session");
            return viewer();
        }
    }

    /// <summary>The real desktop of the Xvfb screen, with the clicks it is asked to apply kept.</summary>
    sealed class RecordingDesktop : IReceiverDesktop
    {
        /// <summary>
        /// Capture goes to the real desktop, so frames are genuine. Click only stores [1 for right
        /// or 0, x, y] under a lock and never clicks.
        /// </summary>
        readonly WindowsReceiverDesktop real = new WindowsReceiverDesktop();
        public readonly List<double[]> Clicks = new List<double[]>();
        public ReceiverFrame Capture(int monitorIndex, CancellationToken cancel) { return real.Capture(monitorIndex, cancel); }
        public void Click(ReceiverFrame frame, bool right, double x, double y) { lock (Clicks) Clicks.Add(new[] { right ? 1 : 0, x, y }); }
    }
}
