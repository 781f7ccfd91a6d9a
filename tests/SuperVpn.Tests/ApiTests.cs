/*
 * Tests THGHttp, HttpHelper.SetUser and AppConfigHelper against local HTTP listeners. Each request
 * test points the api_url setting at a loopback port, starts one THGHttp request and awaits its
 * single IResponse callback. The assertions cover the reply routing, the path and body that were
 * sent, and the stored user.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SuperVpn.common;
using Xunit;

// AppConfigHelper writes one settings file, and the language is shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperVpn.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// Takes the one call that THGHttp makes back.
        /// </summary>
        private class Reply : IResponse
        {
            /// <summary>
            /// The callback arrives on a worker thread, and this source turns it into a task the
            /// test can await.
            /// </summary>
            public readonly TaskCompletionSource<(string method, string key, string text)> Result = new();

            public void Success(string key, string result) => Result.TrySetResult(("Success", key, result));

            public void Failure(string key, string error) => Result.TrySetResult(("Failure", key, error));
        }

        /// <summary>
        /// Port 0 lets the system choose a free loopback port. The listener stops at once, so the
        /// port is only likely to be free when the caller binds it, not reserved.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Points api_url at a listener on this machine that answers one request with reply, and
        /// returns the path and body of that request.
        /// </summary>
        private static Task<(string path, string body)> Serve(string reply)
        {
            string prefix = $"http://127.0.0.1:{FreePort()}/api/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // SetVal refreshes appSettings, so THGHttp reads this address when it next builds a
            // URL.
            AppConfigHelper.SetVal("api_url", prefix);
            // The listener answers one request and then stops. The task gives the path and body of
            // that request for the test to assert after the callback.
            return Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
                listener.Stop();
                return (context.Request.Url.AbsolutePath, body);
            });
        }

        private static async Task<(string method, string key, string text)> Request(string key, Dictionary<string, object> param)
        {
            var reply = new Reply();
            new THGHttp(key, param, reply, 5).AsyncRequest();
            // Ten seconds is longer than the request's five-second time-out, so a callback that
            // never comes fails the test instead of hanging it.
            return await reply.Result.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task Login_reply_fills_the_user()
        {
            var served = Serve("{\"code\":0,\"msg\":\"\",\"data\":{\"name\":\"demo\",\"token\":\"t1\",\"user_str\":\"u1\","
                + "\"user_type\":\"1\",\"time_left\":3600,\"vip_time_hour\":\"1\",\"received\":0}}");

            var result = await Request("login", new Dictionary<string, object> { { "username", "demo" }, { "password", "pw" } });
            HttpHelper.SetUser(result.text);

            Assert.Equal(("Success", "login"), (result.method, result.key));
            // The body keeps the insertion order of the parameter dictionary, username before
            // password, which the exact string comparison depends on.
            Assert.Equal(("/api/login", "{\"username\":\"demo\",\"password\":\"pw\"}"), await served);
            Assert.Equal(("demo", "t1", "u1", "1", 3600L, "1", 0),
                (AppConfig.User.Name, AppConfig.User.Token, AppConfig.User.UserStr, AppConfig.User.UserType,
                 AppConfig.User.TimeLeft, AppConfig.User.VipTimeHour, AppConfig.User.Received));
        }

        [Fact]
        public async Task Error_reply_reaches_failure_with_its_msg()
        {
            var served = Serve("{\"code\":1,\"msg\":\"Wrong password\",\"data\":null}");

            // Auto-login sends no parameters: an empty object goes out.
            var result = await Request("login", null);

            Assert.Equal(("Failure", "login", "Wrong password"), result);
            Assert.Equal("{}", (await served).body);
        }

        [Fact]
        public async Task No_answer_or_another_shape_reaches_failure_with_006()
        {
            // Nothing listens on this fresh port, so the POST fails to connect and the catch path
            // reports text 006.
            AppConfigHelper.SetVal("api_url", $"http://127.0.0.1:{FreePort()}/api/");
            // The expected text comes from the same translation, so the test passes whatever
            // language the settings hold.
            string failed = LanguageHelper.Instance().GetTranslation("006");

            Assert.Equal(("Failure", "user_info", failed), await Request("user_info", null));

            // This reply has no "code" field, so code is null and Failure gets 006, just as with
            // no answer.
            var served = Serve("{\"msg\":\"\",\"data\":{}}");
            Assert.Equal(("Failure", "line_list", failed), await Request("line_list", null));
            // Awaiting the listener makes sure it served the request and stopped before the next
            // test changes api_url.
            await served;
        }

        [Fact]
        public void SetUser_without_a_usable_user_leaves_null()
        {
            // Each of these inputs either deserializes to no user or to a user without a token, or
            // makes deserialization throw. All of them must leave null.
            foreach (string reply in new[] { null, "null", "[]", "not json", "{\"name\":\"guest\"}" })
            {
                // Setting a user with a token first proves that SetUser cleared it, not that the
                // value was simply still null.
                HttpHelper.SetUser("{\"token\":\"t\"}");
                Assert.NotNull(AppConfig.User);

                HttpHelper.SetUser(reply);
                Assert.Null(AppConfig.User);
            }
        }

        [Fact]
        public void AppConfigHelper_gives_the_default_then_what_was_stored()
        {
            // A fresh random key is missing at first, even though the config file keeps keys saved
            // by earlier runs.
            string key = "test_" + Guid.NewGuid().ToString("N");

            Assert.Equal("none", AppConfigHelper.GetVal(key, "none"));
            // The first write takes the Add branch of SetVal and the second the update branch. The
            // value read back shows the second one won.
            AppConfigHelper.SetVal(key, "1");
            AppConfigHelper.SetVal(key, "2");
            Assert.Equal("2", AppConfigHelper.GetVal(key, "none"));
        }
    }
}
