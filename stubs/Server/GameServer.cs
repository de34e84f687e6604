// Stand-in for the game's servers: the gallery/profile API that WebServices calls, the uploaded
// gallery images, the model archives ModelDownloader fetches, the store icons and the model JSON
// the debug behaviours fetch. The engine maps the game's fixed hosts onto BaseUrl keeping the path,
// so everything is served by path. It listens on 127.0.0.1 only, keeps in memory what the game
// sends and answers from it, in the JSON shapes of the game's own response classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace StubServer
{
    /// <summary>A user record: users/update creates it by phone id.</summary>
    public class User
    {
        public string UserId, PhoneId, FbId, GoogleId;
        /// <summary>The profile JSON the game sends as user_data, kept as text.</summary>
        public string Data;
        public int Coins;
        public DateTime Created;
        /// <summary>Phone ids of the users who liked this user, with the time of the like.</summary>
        public Dictionary<string, DateTime> LikedBy = new Dictionary<string, DateTime>();
    }

    /// <summary>A gallery upload with its decoded image.</summary>
    public class Upload
    {
        public string UploadId, PhoneId, FbId, GoogleId, Category, ModelId, ModelData, Ip, ImageName;
        public byte[] Image;
        public DateTime Created;
        public int Highlight;
        public bool Public = true;
        /// <summary>Phone ids that liked the upload (each counted once), with the time of the like.</summary>
        public Dictionary<string, DateTime> LikedBy = new Dictionary<string, DateTime>();
        public HashSet<string> DownloadedBy = new HashSet<string>();
    }

    public class GameServer
    {
        const string API = "colorminis/api/";
        const string GALLERY = API + "uploads/gallery/";
        const int RANKING_PAGE = 10;    // GalleryView asks for the next page while a page holds 10 rows
        const int LIKES_PAGE = 50;
        const string STATUS_PUBLIC = "Público", STATUS_PRIVATE = "Privado";

        static readonly object Fail = new { success = false };
        static readonly object Ok = new { success = true };
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
        };

        /// <summary>What the game sent, for tests to read. Lock the server while reading.</summary>
        public readonly List<User> Users = new List<User>();
        public readonly List<Upload> Uploads = new List<Upload>();

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        readonly ModelArchives archives;
        HttpListener listener;
        Thread thread;
        int lastId;

        public GameServer() : this(null) { }

        /// <param name="catalogueFile">The store table (iap_items.json) naming the serials to serve;
        /// by default the copy next to the program.</param>
        public GameServer(string catalogueFile)
        {
            archives = new ModelArchives(catalogueFile ?? FindCatalogue());
        }

        static string FindCatalogue()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "iap_items.json");
            return File.Exists(path) ? path : Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "iap_items.json");
        }

        /// <summary>Starts listening on 127.0.0.1; port 0 picks a free port.</summary>
        public void Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Port = port;
            thread = new Thread(Loop) { IsBackground = true, Name = "StubServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener == null) return;
            listener.Close();
            listener = null;
            thread.Join(2000);
        }

        void Loop()
        {
            HttpListener l = listener;
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { break; }
                try
                {
                    lock (this) Handle(ctx);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("StubServer: {0} {1}", ctx.Request.Url, e);
                    try { ctx.Response.StatusCode = 500; } catch (Exception) { }
                }
                finally
                {
                    try { ctx.Response.Close(); } catch (Exception) { }
                }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            byte[] body = null;
            string type = "application/octet-stream";

            if (path.StartsWith(GALLERY))
            {
                Upload up = Uploads.Find(u => u.ImageName == path.Substring(GALLERY.Length));
                if (up != null)
                {
                    body = up.Image;
                    type = up.ImageName.EndsWith(".jpg") ? "image/jpeg" : "image/png";
                }
            }
            else if (path.StartsWith(API))
            {
                string ip = "127.0.0.1";
                try { ip = ctx.Request.RemoteEndPoint.Address.ToString(); } catch (Exception) { }
                object answer = Api(path.Substring(API.Length), ReadForm(ctx.Request), ip);
                if (answer != null)
                {
                    body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, JsonSettings));
                    type = "application/json";
                }
            }
            else
            {
                body = archives.Get(path, out type);
            }

            if (body == null)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>Reads an application/x-www-form-urlencoded body; repeated keys keep every value.</summary>
        static Dictionary<string, List<string>> ReadForm(HttpListenerRequest req)
        {
            var form = new Dictionary<string, List<string>>();
            string text;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(eq + 1));
                if (!form.TryGetValue(key, out List<string> values))
                {
                    form[key] = values = new List<string>();
                }
                values.Add(value);
            }
            return form;
        }

        /// <summary>Answers one WebServices call; null for an unknown call (404).</summary>
        object Api(string call, Dictionary<string, List<string>> form, string ip)
        {
            Func<string, string> F = key =>
            {
                return form.TryGetValue(key, out List<string> v) && v.Count > 0 && v[0].Length > 0 ? v[0] : null;
            };
            Func<string, List<string>> All = key =>
            {
                return form.TryGetValue(key, out List<string> v) ? v : new List<string>();
            };
            string phone = F("phone_id"), fb = F("fb_id"), google = F("google_id");
            Upload upload = Uploads.Find(u => u.UploadId == F("upload_id"));

            switch (call)
            {
                case "users/me":
                    if (phone == null && fb == null && google == null) return Fail;
                    return new
                    {
                        success = true,
                        data = Users.Where(u => phone != null && u.PhoneId == phone || fb != null && u.FbId == fb
                                             || google != null && u.GoogleId == google).Select(UserJson).ToList(),
                    };

                case "users/update":
                    {
                        if (phone == null) return Fail;
                        User user = Users.Find(u => u.PhoneId == phone);
                        if (user == null)
                        {
                            user = new User { UserId = NextId(), PhoneId = phone, Created = DateTime.Now };
                            Users.Add(user);
                        }
                        user.Data = F("user_data") ?? user.Data;
                        user.FbId = fb ?? user.FbId;
                        user.GoogleId = google ?? user.GoogleId;
                        return Ok;
                    }

                case "users/add_coins":
                case "users/decrease_coins":
                    {
                        User user = Users.Find(u => u.UserId == F("user_id_related"));
                        if (user == null || !int.TryParse(F("coins"), out int coins) || coins <= 0) return Fail;
                        if (call == "users/decrease_coins")
                        {
                            if (user.Coins < coins) return Fail;
                            coins = -coins;
                        }
                        user.Coins += coins;
                        return Ok;
                    }

                case "users/like":
                    {
                        User liked = Users.Find(u => u.PhoneId == F("phone_id_liked"));
                        if (liked == null || phone == null || phone == liked.PhoneId || liked.LikedBy.ContainsKey(phone)) return Fail;
                        liked.LikedBy[phone] = DateTime.Now;
                        return Ok;
                    }

                case "users/ranking":
                    {
                        List<User> ranking = Ranking();
                        int page = Math.Max(1, ParseInt(F("current_page"), 1));
                        return new
                        {
                            success = true,
                            data = ranking.Skip((page - 1) * RANKING_PAGE).Take(RANKING_PAGE).Select(u => new
                            {
                                user_id_related = u.UserId,
                                phone_ids = new[] { u.PhoneId },
                                user_data_related = u.Data,
                                user_id_related_liked = 0,
                                position_ranking_related = ranking.IndexOf(u) + 1,
                            }).ToList(),
                        };
                    }

                case "gallery/upload":
                    {
                        string image = F("original_image"), model = F("model_id"), category = F("category");
                        if (image == null || model == null || category == null || phone == null) return Fail;
                        byte[] bytes;
                        try
                        {
                            // A '+' sent without escaping arrives as a space.
                            bytes = Convert.FromBase64String(image.Replace(' ', '+'));
                        }
                        catch (FormatException)
                        {
                            return Fail;
                        }
                        if (bytes.Length < 4) return Fail;
                        string id = NextId();
                        bool jpg = bytes[0] == 0xFF && bytes[1] == 0xD8;
                        var up = new Upload
                        {
                            UploadId = id, PhoneId = phone, FbId = fb, GoogleId = google, Category = category, ModelId = model,
                            ModelData = F("model_data"), Ip = ip, Image = bytes, Created = DateTime.Now,
                            ImageName = "gallery_" + id + (jpg ? ".jpg" : ".png"),
                        };
                        Uploads.Add(up);
                        return new { success = true, data = UploadJson(up) };
                    }

                case "gallery/all":
                    return ListGallery(F, All);

                case "gallery/like":
                    if (upload == null || phone == null || phone == upload.PhoneId || upload.LikedBy.ContainsKey(phone)) return Fail;
                    upload.LikedBy[phone] = DateTime.Now;
                    return Ok;

                case "gallery/hit_downloads":
                    if (upload == null || phone == null || !upload.DownloadedBy.Add(phone)) return Fail;
                    return Ok;

                case "gallery/set_highlight":
                case "gallery/unset_highlight":
                    if (upload == null) return Fail;
                    upload.Highlight = call == "gallery/set_highlight" ? 1 : 0;
                    return Ok;

                case "gallery/get_likes_list":
                    {
                        if (upload == null) return Fail;
                        List<User> ranking = Ranking();
                        int page = Math.Max(1, ParseInt(F("current_page"), 1));
                        // ListOfLikesResponse.Data has no JsonProperty, so its key is "Data".
                        return new
                        {
                            success = true,
                            Data = upload.LikedBy.OrderBy(l => l.Value).Skip((page - 1) * LIKES_PAGE).Take(LIKES_PAGE).Select(like =>
                            {
                                User liker = Users.Find(u => u.PhoneId == like.Key);
                                return new
                                {
                                    upload_id = upload.UploadId,
                                    user_id = liker?.UserId,
                                    phone_id = like.Key,
                                    position_ranking_related = ranking.IndexOf(liker) + 1,
                                    user_data_related = liker?.Data,
                                    user_id_related_liked = 0,
                                    date_created = like.Value.ToString("yyyy-MM-dd HH:mm:ss"),
                                };
                            }).ToList(),
                        };
                    }

                case "gallery/delete":
                    if (upload == null) return Fail;
                    Uploads.Remove(upload);
                    return Ok;

                case "gallery/update_ranking":
                    // Positions are worked out from the likes on every answer, so they are always up to date.
                    return Ok;

                case "gallery/set_public":
                case "gallery/set_private":
                    if (upload == null || !(phone != null && phone == upload.PhoneId || fb != null && fb == upload.FbId
                                            || google != null && google == upload.GoogleId)) return Fail;
                    upload.Public = call == "gallery/set_public";
                    return Ok;
            }
            return null;
        }

        /// <summary>gallery/all: by upload ids (any status, all of them unless a limit is given), or the
        /// public uploads filtered by category, model and phone id; sorted by the sort[] keys (highest
        /// first, order_model before them when grouping), one per model when group_by_model is 1, then
        /// paged by current_page and limit.</summary>
        object ListGallery(Func<string, string> F, Func<string, List<string>> All)
        {
            List<string> ids = All("upload_ids[]");
            IEnumerable<Upload> list;
            if (ids.Count > 0)
            {
                list = Uploads.Where(u => ids.Contains(u.UploadId));
            }
            else
            {
                string category = F("category"), model = F("model_id"), phone = F("phone_id");
                list = Uploads.Where(u => u.Public && (category == null || u.Category == category)
                                       && (model == null || u.ModelId == model) && (phone == null || u.PhoneId == phone));
            }

            bool group = F("group_by_model") == "1";
            List<string> keys = new List<string>(All("sort[]"));
            if (group && F("order_model") != null) keys.Insert(0, F("order_model"));
            IOrderedEnumerable<Upload> sorted = list.OrderBy(u => 0);
            foreach (string key in keys)
            {
                Func<Upload, long> value = SortValue(key);
                if (value != null) sorted = sorted.ThenByDescending(value);
            }
            list = sorted.ThenByDescending(u => u.Created.Ticks);
            if (group) list = list.GroupBy(u => u.ModelId).Select(g => g.First());

            List<Upload> result = list.ToList();
            int page = Math.Max(1, ParseInt(F("current_page"), 1));
            int limit = ParseInt(F("limit"), ids.Count > 0 ? ids.Count : 10);
            if (limit <= 0) limit = 10;
            long skip = (long)(page - 1) * limit;
            return new
            {
                success = true,
                count = result.Count,
                data = result.Skip((int)Math.Min(skip, int.MaxValue)).Take(limit).Select(UploadJson).ToList(),
            };
        }

        static Func<Upload, long> SortValue(string key)
        {
            switch (key)
            {
                case "likes": return u => u.LikedBy.Count;
                case "downloads": return u => u.DownloadedBy.Count;
                case "date_created": return u => u.Created.Ticks;
                case "highlight": return u => u.Highlight;
            }
            return null;
        }

        /// <summary>Users by likes received (on themselves and on their uploads), older first on a tie.</summary>
        List<User> Ranking()
        {
            return Users.OrderByDescending(u => u.LikedBy.Count + Uploads.Where(up => up.PhoneId == u.PhoneId).Sum(up => up.LikedBy.Count))
                        .ThenBy(u => u.Created).ToList();
        }

        object UserJson(User u)
        {
            return new
            {
                user_id = u.UserId,
                user_id_related = u.UserId,
                phone_id = u.PhoneId,
                fb_id = u.FbId,
                google_id = u.GoogleId,
                user_data = u.Data,
                position_ranking_related = Ranking().IndexOf(u) + 1,
                coins_related = u.Coins,
                date_created = u.Created.ToString("yyyy-MM-dd HH:mm:ss"),
                user_id_related_liked = 0,
            };
        }

        object UploadJson(Upload u)
        {
            List<Upload> shown = Uploads.Where(up => up.Public).ToList();
            return new
            {
                upload_id = u.UploadId,
                phone_id = u.PhoneId,
                fb_id = u.FbId,
                google_id = u.GoogleId,
                category = u.Category,
                model_id = u.ModelId,
                model_data = u.ModelData,
                ip = u.Ip,
                // UploadData.DateString reads "yyyy_MM_dd" before the first '-'.
                date_created = u.Created.ToString("yyyy_MM_dd-HH_mm_ss"),
                likes = u.LikedBy.Count,
                highlight = u.Highlight,
                downloads = u.DownloadedBy.Count,
                images = new[]
                {
                    new { upload_image_id = u.UploadId, upload_image = BaseUrl + GALLERY + u.ImageName, upload_id = u.UploadId, image_name = u.ImageName },
                },
                liked = 0,
                downloaded = 0,
                position_likes = (shown.Count(o => o.LikedBy.Count > u.LikedBy.Count) + 1).ToString(),
                position_downloads = (shown.Count(o => o.DownloadedBy.Count > u.DownloadedBy.Count) + 1).ToString(),
                gallery_status_description = u.Public ? STATUS_PUBLIC : STATUS_PRIVATE,
            };
        }

        string NextId()
        {
            return (++lastId).ToString();
        }

        static int ParseInt(string s, int fallback)
        {
            return int.TryParse(s, out int v) ? v : fallback;
        }
    }
}
