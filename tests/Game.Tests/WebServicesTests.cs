/*
 * Checks the queue of web calls against a local HTTP listener that records each posted form. Each
 * test builds a scene holding only the WebServices object and queues calls whose callbacks record
 * their name and success in order. It then steps the clock until enough callbacks have run and
 * compares the paths and form fields the listener saw. The listener answers every request with the
 * same success body and a status chosen per path. This lets one call be made to fail while the
 * rest go through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Host;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class WebServicesTests : TestScene
    {
        /// <summary>An HTTP listener on 127.0.0.1 that records each form posted to it.</summary>
        sealed class Api : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Filled from a pool thread and read by the test thread, hence the lock when adding.
            /// Each key maps to all its values, so repeated fields such as upload_ids[] keep every
            /// entry.
            /// </summary>
            public readonly List<(string path, Dictionary<string, List<string>> form)> Requests = new List<(string, Dictionary<string, List<string>>)>();
            /// <summary>
            /// Matched against the path after its prefix is stripped; the default answers 200 to
            /// all.
            /// </summary>
            public Func<string, int> Status = path => 200;

            public Api()
            {
                // Binding port 0 makes the system pick a free port, which is then released so the
                // HttpListener can take it.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                EngineHost.ServerUrl = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(EngineHost.ServerUrl);
                listener.Start();
                Task.Run(Serve);
            }

            async Task Serve()
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    // Closing the listener in Dispose makes this wait throw, which ends the loop.
                    try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    var form = new Dictionary<string, List<string>>();
                    // Splits the url-encoded body on & and =, decoding key and value; "a=1&a=2"
                    // yields two values for a.
                    foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = pair.Split('=');
                        string key = WebUtility.UrlDecode(kv[0]);
                        if (!form.ContainsKey(key)) form[key] = new List<string>();
                        form[key].Add(WebUtility.UrlDecode(kv[1]));
                    }
                    // Strips the API prefix so paths compare in the short form, such as
                    // gallery/like.
                    string path = ctx.Request.Url.AbsolutePath.Replace("/colorminis/api/", "");
                    lock (Requests) Requests.Add((path, form));
                    byte[] answer = Encoding.UTF8.GetBytes("{\"success\":true}");
                    // The body stays {"success":true} whatever status is sent.
                    ctx.Response.StatusCode = Status(path);
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            }

            public void Dispose() { listener.Close(); }
        }

        readonly Api api = new Api();
        readonly WebServices web;
        readonly List<(string call, bool success)> finished = new List<(string, bool)>();

        public WebServicesTests()
        {
            EngineHost.BuildScene(() => SceneKit.Add<WebServices>("WebServices").Fill());
            web = WebServices.Instance;
        }

        Action<bool, IWebResponse> Done(string call)
        {
            // Records only name and success, in the order the callbacks run.
            return (success, response) => finished.Add((call, success));
        }

        bool Finish(int count)
        {
            // Waits by wall clock, 30 seconds by default, since the calls go over real sockets.
            return RunUntilDone(() => finished.Count >= count);
        }

        [Fact]
        public void EachCallPostsItsFieldsAndTheCallersIdentityInTurn()
        {
            // With PhoneID empty, the like form is expected to carry the device identifier as
            // phone_id. It is also expected to have no fb_id, even though FacebookID is set.
            WebCommand.PhoneID = string.Empty;
            WebCommand.FacebookID = "fb-7";
            WebCommand.GoogleID = "g-9";
            string image = Path.Combine(DataDir, "shot.jpg");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });

            web.LikeModel(new UploadData { UploadId = "u1" }, Done("like"));
            web.UploadImage(new PortifolioData("p1", image, "", "10-002", "cat_animals", "{}"), Done("upload"));
            web.GetUploadListInfo(new[] { "u1", "u2" }, Done("list"));
            web.AddCoins("42", 5, "gems", "ads", Done("coins"));

            Assert.True(Finish(4));
            // Callbacks must run in the order the calls were queued.
            Assert.Equal(new[] { "like", "upload", "list", "coins" }, finished.Select(f => f.call));
            Assert.All(finished, f => Assert.True(f.success));
            Assert.Equal(new[] { "gallery/like", "gallery/upload", "gallery/all", "users/add_coins" }, api.Requests.Select(r => r.path));

            var like = api.Requests[0].form;
            Assert.Equal("u1", like["upload_id"].Single());
            Assert.Equal(SystemInfo.deviceUniqueIdentifier, like["phone_id"].Single());
            Assert.False(like.ContainsKey("fb_id"));

            var upload = api.Requests[1].form;
            Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), upload["original_image"].Single());
            Assert.Equal(new[] { "cat_animals", "10-002", "{}" }, new[] { upload["category"][0], upload["model_id"][0], upload["model_data"][0] });
            Assert.Equal(new[] { SystemInfo.deviceUniqueIdentifier, "fb-7", "g-9" }, new[] { upload["phone_id"][0], upload["fb_id"][0], upload["google_id"][0] });

            Assert.Equal(new[] { "u1", "u2" }, api.Requests[2].form["upload_ids[]"]);
            Assert.False(api.Requests[2].form.ContainsKey("phone_id"));

            var coins = api.Requests[3].form;
            Assert.Equal(new[] { "5", "42", "gems", "ads" }, new[] { coins["coins"][0], coins["user_id_related"][0], coins["item"][0], coins["sub_item"][0] });
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void AFailedCallFinishesWithFalseAndTheQueueGoesOn()
        {
            WebCommand.PhoneID = "linked-phone";
            api.Status = path => path == "users/update" ? 500 : 200;

            web.SaveUser(new UserData(), Done("save"));
            // An upload whose image file is gone, and a caller whose callback throws: each ends, the queue goes on.
            web.UploadImage(new PortifolioData("p1", Path.Combine(DataDir, "gone.jpg"), "", "10-002", "cat_animals", "{}"), Done("upload"));
            // This callback throws, so it never adds to finished. The exception is expected to be
            // recorded by the engine host.
            web.LikeModel(new UploadData { UploadId = "u1" }, (success, response) => throw new InvalidOperationException("caller"));
            web.LikeUser("other-phone", Done("like"));

            Assert.True(Finish(3));
            // The 500 on users/update and the missing image both give false, and the like after
            // the throwing callback still succeeds.
            Assert.Equal(new[] { ("save", false), ("upload", false), ("like", true) }, finished);
            // Only three paths reach the listener, so the upload without its file sends no
            // request.
            Assert.Equal(new[] { "users/update", "gallery/like", "users/like" }, api.Requests.Select(r => r.path));
            Assert.Equal("linked-phone", api.Requests[0].form["phone_id"].Single());
            Assert.Equal("other-phone", api.Requests[2].form["phone_id_liked"].Single());
            Assert.Equal("caller", EngineHost.Exceptions.Single().Message);
        }

        public override void Dispose()
        {
            // The listener closes first, ending Serve, before the base resets the engine and
            // deletes the data folder.
            api.Dispose();
            base.Dispose();
        }
    }
}
