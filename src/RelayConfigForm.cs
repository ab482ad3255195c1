/*
 * Edits a RelayConfig in a dialog. It reads the store list from an HTTPS central server, gets a
 * per-store credential (from a cache, or by sending an enrollment request and polling until it is
 * approved or rejected), then verifies and saves the settings. Any action that restarts the flow
 * increments a shared generation counter, and each awaited call drops its result if the counter
 * moved while it ran. The loading flag mutes the store-change handler while the list is rebuilt.
 * The polling flag stops overlapping timer ticks. The saving flag blocks polling and closing
 * during a save. The flow runs Connect on Shown, then SelectStore, which may call
 * RequestEnrollment, and the timer drives Poll.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PriviNex
{
    public sealed class RelayConfigForm : Form
    {
        readonly RelayConfig config; readonly TextBox server = new TextBox(), host = new TextBox(), cache = new TextBox(), authorization = new TextBox();
        readonly ComboBox stores; readonly NumericUpDown port, delay;
        readonly CheckBox fallback; readonly Label status; readonly Button save, authorize, connect; readonly Timer timer = new Timer();
        /// <summary>
        /// Maps "authority|storeId" to a store token, filled from the saved config and from
        /// approved polls, so reselecting a store reuses its token without a new enrollment.
        /// </summary>
        readonly Dictionary<string, string> credentials = new Dictionary<string, string>();
        /// <summary>
        /// requestServer and requestStore record where the pending request was sent, so Poll keeps
        /// checking that server and store even if the combo box or server text changes later.
        /// </summary>
        bool loading, polling, saving; int generation = 0; string credential = "", requestId = "", pollSecret = "", requestServer = ""; long requestStore; long expiresAt;
        public RelayConfigForm(RelayConfig c)
        {
            config = c; Text = "星河门店壁纸 Relay 配置"; ClientSize = new Size(650, 575); StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9F); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            Add("中心服务器地址", server, 25); server.Text = c.ServerUrl ?? "https://wallpaper.example";
            connect = new Button { Text = "连接并读取门店", Left = 190, Top = 62, Width = 170, Height = 32 }; connect.Click += async (s, e) => { await Connect(); }; Controls.Add(connect);
            Controls.Add(new Label { Text = "选择门店", Left = 28, Top = 111, Width = 150 });
            stores = new ComboBox { Left = 190, Top = 106, Width = 425, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList }; Controls.Add(stores);
            Add("门店授权（自动获取）", authorization, 151); authorization.Width = 272; authorization.ReadOnly = true; authorization.Text = "请先连接并选择门店";
            authorize = new Button { Text = "重新获取授权", Left = 470, Top = 149, Width = 145, Height = 31 }; authorize.Click += async (s, e) => { await RequestEnrollment(); }; Controls.Add(authorize);
            Controls.Add(new Label { Text = "选择门店后提交申请，在后台“待授权设备”确认；本机无需登录，可直接保存。", Left = 190, Top = 187, Width = 430, Height = 35 });
            Add("Relay 局域网 IP", host, 228); host.Text = c.AdvertiseHost ?? "";
            Controls.Add(new Label { Text = "监听端口", Left = 28, Top = 278, Width = 150 });
            port = new NumericUpDown { Left = 190, Top = 272, Width = 120, Height = 28, Minimum = 1, Maximum = 65535, Value = c.ListenPort > 0 ? c.ListenPort : 8201 }; Controls.Add(port);
            Add("缓存目录", cache, 316); cache.Text = string.IsNullOrEmpty(c.CacheDirectory) ? "cache" : c.CacheDirectory;
            fallback = new CheckBox { Text = "允许客户机在 Relay 故障时中心兜底", Left = 190, Top = 360, Width = 425, Height = 28, Checked = c.AllowCentralFallback }; Controls.Add(fallback);
            Controls.Add(new Label { Text = "随机延迟上限（秒）", Left = 28, Top = 409, Width = 160 });
            delay = new NumericUpDown { Left = 190, Top = 402, Width = 120, Height = 28, Minimum = 0, Maximum = 600, Value = Math.Max(0, Math.Min(600, c.FallbackMaxDelaySeconds)) }; Controls.Add(delay);
            status = new Label { Left = 28, Top = 447, Width = 590, Height = 55 }; Controls.Add(status);
            save = new Button { Text = "保存配置", Left = 435, Top = 514, Width = 180, Height = 35, Enabled = false }; save.Click += async (s, e) => { await Save(); }; Controls.Add(save);
            // Seeds the token cache from the saved config, keyed by the authority of the server
            // text just loaded.
            if (c.StoreId > 0 && !string.IsNullOrEmpty(c.StoreToken)) credentials[Key(Url(), c.StoreId)] = c.StoreToken;
            stores.SelectedIndexChanged += async (s, e) => { if (!loading) await SelectStore(); };
            // Editing the server address makes any pending request, credential or store list
            // invalid, so all of them are cleared and Save stays disabled until a new Connect.
            server.TextChanged += (s, e) => { if (!loading) { generation++; timer.Stop(); credential = ""; requestId = ""; stores.DataSource = null; authorization.Text = "服务器已改变，请重新连接"; save.Enabled = false; } };
            timer.Interval = 2500; timer.Tick += async (s, e) => { await Poll(); };
            // Incrementing generation here makes any in-flight call that finishes after close
            // discard its result.
            FormClosed += (s, e) => { generation++; timer.Stop(); timer.Dispose(); };
            // Closing is cancelled while Save is awaiting verification, so the config is never
            // left half written by the dialog.
            FormClosing += (s, e) => { if (saving) { e.Cancel = true; status.Text = "正在验证保存，请稍候。"; } };
            Shown += async (s, e) => { await Connect(); };
        }
        void Add(string text, Control box, int y) { Controls.Add(new Label { Text = text, Left = 28, Top = y + 5, Width = 157 }); box.SetBounds(190, y, 425, 28); Controls.Add(box); }
        string Key(string url, long id) { return url + "|" + id; }
        string Url() { Uri u; if (!Uri.TryCreate(server.Text.Trim(), UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) throw new Exception("中心服务器必须使用 HTTPS"); return u.GetLeftPart(UriPartial.Authority); }
        void Note(string text, bool error = false) { status.Text = text; status.ForeColor = error ? Color.Firebrick : Color.FromArgb(25, 96, 78); }
        async Task Connect()
        {
            // Captures this call's generation, so a later Connect or server edit makes this result
            // stale.
            var gen = ++generation;
            timer.Stop(); credential = ""; requestId = ""; save.Enabled = false; loading = true; connect.Enabled = false; server.Enabled = false; stores.Enabled = false; stores.DataSource = null; authorization.Text = "正在读取门店…";
            try
            {
                var url = Url(); Note("正在读取门店…");
                // The store list is read with an empty token, so it needs no credential.
                var result = await Task.Run(() => new CenterApi(url, "").Get<StoresResponse>("/api/client/stores"));
                if (IsDisposed || gen != generation) return;
                // Because loading is still true, binding and clearing the selection do not fire
                // SelectStore.
                stores.DisplayMember = "name"; stores.ValueMember = "id"; stores.DataSource = result.stores; stores.SelectedIndex = -1;
                // The saved store is preselected only when the saved server has the same authority
                // as the one just queried.
                if (config.StoreId > 0 && url == new Uri(config.ServerUrl).GetLeftPart(UriPartial.Authority)) stores.SelectedValue = config.StoreId;
                Note("请选择门店，系统将自动获取授权");
            }
            catch (Exception ex) { if (!IsDisposed && gen == generation) Note(ex.Message, true); }
            finally { loading = false; if (!IsDisposed) { connect.Enabled = true; server.Enabled = true; stores.Enabled = true; } }
            // The selection handler was muted while loading, so SelectStore runs once here if a
            // store ended up selected.
            if (!IsDisposed && gen == generation && stores.SelectedItem is StoreOption) await SelectStore();
        }
        async Task SelectStore()
        {
            // Incrementing generation makes a pending Poll or enrollment for the previous store
            // drop its result.
            generation++; timer.Stop(); requestId = ""; credential = ""; save.Enabled = false;
            var s = stores.SelectedItem as StoreOption; if (s == null) { authorization.Text = "请选择门店"; return; }
            string token;
            // A cached token for this server and store enables Save at once, with no enrollment.
            if (credentials.TryGetValue(Key(Url(), s.id), out token)) { credential = token; authorization.Text = "已获取本门店授权"; save.Enabled = true; Note("已自动复用本门店授权，可直接保存配置。"); return; }
            // Resumes a saved, still-pending enrollment for the same server and store by restoring
            // its id and secret and restarting the poll timer, rather than sending a new request.
            if (config.StoreId == s.id && config.ServerUrl.TrimEnd('/') == Url() && !string.IsNullOrEmpty(config.EnrollmentId)) { requestId = config.EnrollmentId; pollSecret = config.EnrollmentSecret; requestServer = Url(); requestStore = s.id; authorization.Text = "配置已保存，等待后台确认"; save.Enabled = true; Note("可直接使用；后台允许前不会下发壁纸。"); timer.Start(); return; }
            await RequestEnrollment();
        }
        async Task RequestEnrollment()
        {
            var s = stores.SelectedItem as StoreOption; if (s == null) { Note("请先选择门店", true); return; }
            // Later SelectStore or Connect calls increment generation, so a response to this
            // request that arrives after them is ignored.
            var gen = ++generation;
            timer.Stop(); requestId = ""; credential = ""; save.Enabled = false; authorization.Text = "正在申请授权…"; authorize.Enabled = false;
            try
            {
                var url = Url();
                var result = await Task.Run(() => new CenterApi(url, "").Post<EnrollmentResponse>("/api/relay-enrollment", new { storeId = s.id, deviceName = Environment.MachineName }));
                if (IsDisposed || gen != generation) return;
                // A reply counts as usable only with ok set and both requestId and pollSecret
                // present. Otherwise the server error, or a default message, is shown.
                if (!result.ok || string.IsNullOrEmpty(result.requestId) || string.IsNullOrEmpty(result.pollSecret)) throw new Exception(result.error ?? "授权请求失败");
                // Save is enabled before approval because a pending request can be saved and later
                // resumed.
                requestServer = url; requestStore = s.id; requestId = result.requestId; pollSecret = result.pollSecret; expiresAt = result.expiresAt; save.Enabled = true; timer.Start();
                authorization.Text = "等待后台确认，确认后自动获取"; Note("申请已提交：" + requestId.Substring(requestId.Length - 8) + "。可直接保存配置，后台允许前不下发壁纸（7 天内确认）。");
            }
            catch (Exception ex) { if (!IsDisposed && gen == generation) Note(ex.Message, true); }
            finally { if (!IsDisposed) authorize.Enabled = true; }
        }
        async Task Poll()
        {
            // A tick does nothing while saving, while an earlier poll is still running, or when no
            // request is pending.
            if (saving || polling || string.IsNullOrEmpty(requestId)) return;
            // Fields are copied before the await, so the request uses values that cannot change
            // partway through.
            polling = true; var gen = generation; string id = requestId, url = requestServer, secret = pollSecret; long store = requestStore;
            try
            {
                var result = await Task.Run(() => new CenterApi(url, "").Post<EnrollmentResponse>("/api/relay-enrollment/" + Uri.EscapeDataString(id) + "/poll", new { pollSecret = secret }));
                if (IsDisposed || gen != generation) return;
                // Rejection stops the timer, so no further polls are sent until a new request is
                // made.
                if (result.rejected) { timer.Stop(); authorization.Text = "后台已拒绝本次申请"; Note("请核对门店，必要时点击重新获取授权。", true); return; }
                if (result.approved)
                {
                    // An approval for a different store, or one with no credential, is treated as
                    // an error rather than accepted.
                    if (result.storeId != store || string.IsNullOrEmpty(result.credential)) throw new Exception("返回的门店授权不匹配");
                    // Caching the token lets a later reselection of this store skip enrollment.
                    timer.Stop(); credential = result.credential; credentials[Key(url, store)] = credential;
                    authorization.Text = "已自动获取本门店授权"; Note("授权成功，无需复制识别码。请验证并保存配置。"); save.Enabled = true;
                }
            }
            catch (Exception ex) { if (!IsDisposed && gen == generation) Note("授权检查未完成：" + ex.Message, true); }
            finally { polling = false; }
        }
        async Task Save()
        {
            var s = stores.SelectedItem as StoreOption;
            // && binds tighter than ||, so this rejects the call when no store is selected or when
            // there is neither a credential nor a pending request.
            if (s == null || string.IsNullOrEmpty(credential) && string.IsNullOrEmpty(requestId)) { Note("请先选择门店并提交申请", true); return; }
            if (saving) return; saving = true; save.Enabled = false; stores.Enabled = false; authorize.Enabled = false; server.Enabled = false; connect.Enabled = false;
            try
            {
                IPAddress ip;
                // Only an IPv4 literal is accepted. Host names and IPv6 addresses are refused.
                if (!IPAddress.TryParse(host.Text.Trim(), out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    throw new Exception("请填写本机局域网 IPv4 地址");
                var url = Url(); var value = credential;
                // Only a real credential is checked against the server. A pending-only save skips
                // verification.
                if (!string.IsNullOrEmpty(value))
                {
                    var response = await Task.Run(() => new CenterApi(url, value).Post<GenericResponse>("/api/client/verify-store", new { storeId = s.id }));
                    if (!response.ok) throw new Exception(response.error);
                }
                // The enrollment id and secret are kept only when there is no credential. This
                // lets SelectStore resume polling after the dialog is reopened, and clears them
                // once a token exists.
                config.EnrollmentId = string.IsNullOrEmpty(value) ? requestId : null; config.EnrollmentSecret = string.IsNullOrEmpty(value) ? pollSecret : null; config.ServerUrl = url; config.StoreId = s.id; config.StoreName = s.name; config.StoreToken = value;
                config.AdvertiseHost = host.Text.Trim(); config.ListenPort = (int)port.Value; config.CacheDirectory = cache.Text.Trim();
                config.AllowCentralFallback = fallback.Checked; config.FallbackMaxDelaySeconds = (int)delay.Value;
                // A poll interval under 5 seconds, including 0 from an unset config, is reset to
                // 60.
                if (config.PollSeconds < 5) config.PollSeconds = 60;
                // Settings are written only after the IPv4 address check and any credential
                // verification have passed, so a failure leaves the stored config untouched.
                RelayStorage.SaveConfig(config);
                Note("配置已加密保存。关闭此窗口后安装启动或重启服务生效。");
                MessageBox.Show("保存成功，不用等待后台确认；未批准时不会下发壁纸。请返回管理窗口安装启动或重启服务。", "Relay 配置");
            }
            catch (Exception ex) { Note(ex.Message + "；如授权失效，可重新获取授权。", true); }
            finally { saving = false; save.Enabled = !string.IsNullOrEmpty(credential) || !string.IsNullOrEmpty(requestId); stores.Enabled = true; authorize.Enabled = true; server.Enabled = true; connect.Enabled = true; }
        }
    }
}
