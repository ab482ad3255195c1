using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PriviNex.Tests
{
    public class ConfigureTests : IDisposable
    {
        const string Password = "Store!Pw1";
        public ConfigureTests() { Run.Clean(); }
        public void Dispose() { Run.Clean(); }

        static T Get<T>(Form f, string name) where T : Control { return Run.Field<T>(f, name); }

        /// <summary>
        /// Returns the number of message boxes the run closed, so Assert.Equal(1, ...) means
        /// exactly one message box appeared while the configuration was shown.
        /// </summary>
        static int Configure(Func<Form, bool> act) { return Run.Modal(Program.Configure, act); }

        /// <summary>
        /// Fills every text box, so on a first run the password and its confirmation match. It then
        /// returns false, so the dialog closes through its own button handling rather than being
        /// closed by Run.Modal.
        /// </summary>
        static bool EnterPassword(Form f, string text)
        {
            foreach (TextBox box in f.Controls.OfType<TextBox>()) box.Text = text;
            Click(f);
            return false;
        }

        // Clicks after the timer tick, so a message box the click opens gets ticks of its own.
        static void Click(Form f) { f.BeginInvoke((Action)(() => ((Button)f.AcceptButton).PerformClick())); }

        [Fact]
        public void FirstRunEnrollsTheStoreAndLaterRunsAskThePasswordAndReuseTheCredential()
        {
            // Each tick takes the next unfinished step: point the form at the Center and connect,
            // pick the first store, approve the pending enrollment, then set the LAN host and
            // save. The window is closed once the config file exists.
            Assert.Equal(1, Configure(f =>
            {
                if (f is PasswordForm) return EnterPassword(f, Password);
                TextBox server = Get<TextBox>(f, "server"), authorization = Get<TextBox>(f, "authorization"), host = Get<TextBox>(f, "host");
                ComboBox stores = Get<ComboBox>(f, "stores");
                if (File.Exists(RelayStorage.ConfigPath)) return true;
                // Connect is clicked only while it is enabled, so a tick during a connection
                // already under way does nothing.
                if (server.Text != Center.Url) { if (Get<Button>(f, "connect").Enabled) { server.Text = Center.Url; Get<Button>(f, "connect").PerformClick(); } }
                else if (stores.Items.Count > 0 && stores.SelectedIndex < 0) stores.SelectedIndex = 0;
                else if (authorization.Text == "等待后台确认，确认后自动获取") Center.Decide(Run.Field<string>(f, "requestId"), "approve");
                else if (authorization.Text == "已自动获取本门店授权" && host.Text != "127.0.0.1") { host.Text = "127.0.0.1"; Get<Button>(f, "save").PerformClick(); }
                return false;
            }));
            RelayConfig saved = RelayStorage.LoadConfig();
            Assert.Equal(1, saved.StoreId);
            Assert.Equal("上海徐汇店", saved.StoreName);
            Assert.Equal("127.0.0.1", saved.AdvertiseHost);
            // After the credential has been obtained and saved, the enrollment id is no longer
            // kept in the config.
            Assert.Null(saved.EnrollmentId);
            // The saved token is checked by using it against the Center, not only by reading it
            // back.
            Assert.True(new CenterApi(Center.Url, saved.StoreToken).Post<GenericResponse>("/api/client/verify-store", new { storeId = 1 }).ok);
            Assert.True(RelayStorage.VerifyAdminPassword(saved, Password));

            bool opened = false;
            // A wrong password is answered with one message box, and the configuration form never
            // opens. If it did open, the assignment would set opened and evaluate to true, closing
            // the form at once.
            Assert.Equal(1, Configure(f => f is PasswordForm ? EnterPassword(f, "Wrong!Pw1") : opened = true));
            Assert.False(opened);
            // With the right password the form finds the stored credential and shows that it
            // already has one. The unchanged token proves that no second enrollment took place.
            Configure(f => f is PasswordForm ? EnterPassword(f, Password) : Get<TextBox>(f, "authorization").Text == "已获取本门店授权");
            Assert.Equal(saved.StoreToken, RelayStorage.LoadConfig().StoreToken);
        }

        [Fact]
        public void ANewPasswordNeedsSixCharactersBothCasesASymbolAndAMatchingConfirmation()
        {
            // The first four tries each break one rule: too short, no capital, no lower case, no
            // symbol. The fifth is good but is paired with a confirmation that differs. On the
            // sixth tick Math.Min repeats the fifth try with a matching confirmation, so five
            // refusals give five boxes and then OK.
            string[] tries = { "Ab!cd", "abcdef!", "ABCDEF!", "Abcdef1", "Good!Pw1" };
            int step = 0; DialogResult result = DialogResult.None;
            int boxes = Run.Modal(() => { using (var f = new PasswordForm(true)) result = f.ShowDialog(); }, f =>
            {
                // The first text box is taken as the password and the second as its confirmation,
                // in the order the form adds them.
                var boxesOf = f.Controls.OfType<TextBox>().ToArray();
                boxesOf[0].Text = tries[Math.Min(step, tries.Length - 1)];
                boxesOf[1].Text = step == tries.Length - 1 ? "Good!Pw2" : boxesOf[0].Text;
                step++;
                Click(f);
                return false;
            });
            Assert.Equal(5, boxes);
            Assert.Equal(DialogResult.OK, result);
        }

        static void Shows(RelayConfig c, Func<RelayConfigForm, bool> done)
        {
            // Shows the form for the given config and closes it only when done returns true, so
            // every check here waits until the form has reached that state.
            Run.Modal(() => { using (var f = new RelayConfigForm(c)) f.ShowDialog(); }, f => done((RelayConfigForm)f));
        }

        static Func<RelayConfigForm, bool> Says(string field, string text) { return f => Get<Control>(f, field).Text.StartsWith(text); }

        [Fact]
        public void TheFormRefusesHttpAnotherStoresGrantARejectionAndACredentialTheCenterRefuses()
        {
            // An http server address is refused before anything is sent.
            Shows(new RelayConfig { ServerUrl = "http://localhost:1" }, Says("status", "中心服务器必须使用 HTTPS"));
            var other = Center.Enroll(2); Center.Decide(other.requestId, "approve");
            // The grant was approved for store 2, but the config names store 3, so the form
            // reports a mismatch instead of taking the credential.
            Shows(new RelayConfig { ServerUrl = Center.Url, StoreId = 3, EnrollmentId = other.requestId, EnrollmentSecret = other.pollSecret }, Says("status", "授权检查未完成：返回的门店授权不匹配"));
            var rejected = Center.Enroll(4); Center.Decide(rejected.requestId, "reject");
            Shows(new RelayConfig { ServerUrl = Center.Url, StoreId = 4, EnrollmentId = rejected.requestId, EnrollmentSecret = rejected.pollSecret }, Says("authorization", "后台已拒绝本次申请"));
            bool clicked = false;
            // A made-up token is shown as an existing credential. Only when Save is clicked and
            // the Center checks the token does the form report it as invalid, so save is clicked
            // once and the test then waits for that status.
            Shows(new RelayConfig { ServerUrl = Center.Url, StoreId = 4, StoreToken = "not-the-credential", AdvertiseHost = "127.0.0.1" }, f =>
            {
                if (!clicked && Get<TextBox>(f, "authorization").Text == "已获取本门店授权") { clicked = true; Get<Button>(f, "save").PerformClick(); }
                return clicked && Says("status", "门店授权无效")(f);
            });
            // None of the four refused cases leaves a config file behind.
            Assert.False(File.Exists(RelayStorage.ConfigPath));
        }
    }
}
