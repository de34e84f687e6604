/*
 * Runs HTTP requests to a gallery and user backend one at a time, in the order they were added.
 * Each request method builds a WebCommand with form params, a response handler in OnProcessData
 * and the caller's OnFinish callback, then hands it to AddCommand. AddCommand starts the
 * ExecuteCommand coroutine right away, or queues the command if one is already running.
 * ExecuteCommand turns the params into a WWWForm, sends it, polls every frame and passes the UTF-8
 * body (an empty string on failure) to the handler. Each Process method parses that body into its
 * response type and calls OnFinish with the response's Success flag. The busy flag and cmdQueue
 * are the shared state that keeps requests serial.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Sorting;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

namespace Rallavio.Communication {
    public class WebServices : MonoBehaviour {
        /// <summary>
        /// Every endpoint below, and GALLERY_PATH, is this root plus a path, so changing it moves
        /// all traffic at once.
        /// </summary>
        const string BASE_URL = "https://www.models-api.example/colorminis/";
        const string URL_GALLERY_UPLOAD = BASE_URL + "api/gallery/upload";
        const string URL_LIST_GALLERY = BASE_URL + "api/gallery/all";
        const string URL_LIKE_MODEL = BASE_URL + "api/gallery/like";
        const string URL_LIKE_USER = BASE_URL + "api/users/like";
        const string URL_DOWNLOAD_MODEL = BASE_URL + "api/gallery/hit_downloads";
        const string URL_HIGHLIGHT_MODEL = BASE_URL + "api/gallery/set_highlight";
        const string URL_UNHIGHLIGHT_MODEL = BASE_URL + "api/gallery/unset_highlight";
        const string URL_GET_LIKES_LIST = BASE_URL + "api/gallery/get_likes_list";
        const string URL_GET_RANKING = BASE_URL + "api/users/ranking";
        const string URL_DELETE_MODEL = BASE_URL + "api/gallery/delete";
        const string URL_UPDATE_RANKING = BASE_URL + "api/gallery/update_ranking";
        const string URL_GET_USER = BASE_URL + "api/users/me";
        const string URL_CREATE_USER = BASE_URL + "api/users/update";

        const string URL_ADD_COINS = BASE_URL + "api/users/add_coins";
        const string URL_USE_COINS = BASE_URL + "api/users/decrease_coins";

        const string URL_SET_UPLOAD_PUBLIC = BASE_URL + "api/gallery/set_public";
        const string URL_SET_UPLOAD_PRIVATE = BASE_URL + "api/gallery/set_private";

        /// <summary>
        /// GetGalleryPath appends image names directly to this, so it must keep its trailing slash.
        /// </summary>
        const string GALLERY_PATH = BASE_URL + "api/uploads/gallery/";

        /// <summary>
        /// Filled on the first Instance access, not in Awake, so it stays null until something asks
        /// for it.
        /// </summary>
        private static WebServices _instance;

        /// <summary>
        /// True from the start of ExecuteCommand until its last step; while it is set, AddCommand
        /// queues instead of starting a second coroutine.
        /// </summary>
        [SerializeField]
        private bool busy;

        /// <summary>
        /// Pending commands in first-in, first-out order; ExecuteNext always takes index 0.
        /// </summary>
        [SerializeField]
        private List<WebCommand> cmdQueue;

        private Dictionary<string, GetUserResponse> users = new Dictionary<string, GetUserResponse>();

        /// <summary>
        /// Entry point for every request method. When idle it starts the command now;
        /// ExecuteCommand sets busy before its first yield, so a second call made in the same frame
        /// is queued rather than run in parallel.
        /// </summary>
        private void AddCommand(WebCommand cmd) {
            if (busy) {
                cmdQueue.Add(cmd);
                return;
            }

            StartCoroutine(ExecuteCommand(cmd));
        }

        /// <summary>
        /// Appends ImageName with no escaping; for a name "a.png" the result is GALLERY_PATH
        /// followed by "a.png".
        /// </summary>
        internal static string GetGalleryPath(Model.ImageData imageData) {
            return string.Format("{0}{1}", GALLERY_PATH, imageData.ImageName);
        }

        /// <summary>
        /// With an empty queue it does nothing, leaving the service idle. Callers clear busy first
        /// so the coroutine started here can set it again.
        /// </summary>
        private void ExecuteNext() {
            if (cmdQueue.Count > 0) {
                WebCommand cmd = cmdQueue[0];
                cmdQueue.Remove(cmd);
                StartCoroutine(ExecuteCommand(cmd));
            }
        }

        /// <summary>
        /// Both the image-read failure return and the normal end dispose the command, clear busy
        /// and call ExecuteNext; without those steps the queue would never advance.
        /// </summary>
        private IEnumerator ExecuteCommand(WebCommand cmd) {
            // Set before any yield so AddCommand calls made by other code while this runs are
            // queued.
            busy = true;

            WWWForm form = new WWWForm();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(string.Format("# <b>Send Request >> {0}</b>", cmd.url));
            sb.AppendFormat("\nMethod: {0}", cmd.method);
            sb.Append("\n### POST DATA:");
            // Each param becomes zero, one or several fields depending on its DataType. The raw
            // data string is what gets logged, so an IMAGE param logs its file path, not its
            // bytes.
            foreach (string key in cmd.form.Keys) {
                WebCommand.FormData formData = cmd.form[key];
				sb.AppendFormat("\n{0}: {1}", key, formData.data);
                switch (formData.dataType) {
                    case WebCommand.DataType.IMAGE:
                        try {
                            // IMAGE data is a local file path; the whole file is read and sent as
                            // one base64 text field, not as a binary file part.
                            form.AddField(key, Convert.ToBase64String(System.IO.File.ReadAllBytes(formData.data)));
                        } catch (Exception e) {
                            Debug.LogErrorFormat("ExecuteCommand :: Image not read >> {0}\n{1}", formData.data, e.Message);
                            // An unreadable file aborts before anything is sent. Unlike the normal
                            // path, the next queued command is started before this command's
                            // handler runs with an empty string, which the handlers turn into
                            // OnFinish(false, ...).
                            busy = false;
                            ExecuteNext();
                            if (cmd.OnProcessData != null) {
                                cmd.OnProcessData(cmd, string.Empty);
                            }
                            cmd.Dispose();
                            yield break;
                        }
                        break;

                    case WebCommand.DataType.ARRAY:
                        // ARRAY data is a JSON string array, and each element becomes a field
                        // under the same key. For example, sort[] holding ["a","b"] sends two
                        // sort[] fields.
                        string[] arr = JsonConvert.DeserializeObject<string[]>(formData.data);
                        foreach (var item in arr) {
                            form.AddField(key, item);
                        }
                        break;

                    case WebCommand.DataType.STRING:
                        // A null value leaves the field out instead of sending it; an empty string
                        // is still sent.
                        if (key != null && formData.data != null) {
                            form.AddField(key, formData.data);
                        }
                        break;

                    default:
						break;
                }
            }

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The three fixed headers are added on device builds only; in the Windows editor the
            // form's own headers are the only ones set.
            if (Application.platform != RuntimePlatform.WindowsEditor) {
                headers.Add("Accept", "*/*");
                headers.Add("Accept-Encoding", "*");
                headers.Add("User-Agent", "UnityPlayer/2018.2.0f2");
            }

            // The form's headers are merged after the fixed ones. Their names must differ, because
            // Dictionary.Add throws on a duplicate key.
            foreach (string item in form.headers.Keys) {
                headers.Add(item, form.headers[item]);
            }

            sb.Append("\n### HEADERS:");
            List<string> lst = new List<string>(headers.Keys);
            lst.ForEach((string k) => {
                sb.AppendFormat("\n{0}: {1}", k, headers[k]);
            });
            Debug.Log(sb);

            UnityWebRequest request = null;
            // Only POST carries the form and headers. A GET request is sent bare, so any params on
            // a GET command are dropped.
            if (cmd.method == WebCommand.Method.POST) {
                request = UnityWebRequest.Post(cmd.url, form);
                foreach (string item in headers.Keys) {
                    request.SetRequestHeader(item, headers[item]);
                }
            } else {
                request = UnityWebRequest.Get(cmd.url);
            }

            // Chunked transfer and 100-continue are turned off so the body goes out in one piece.
            // The timeout is 15 seconds; when it passes, the request ends with an error.
            request.chunkedTransfer = false;
            request.timeout = 15;
            request.useHttpContinue = false;
            // The send operation is not yielded on; the loop below polls it instead.
            request.SendWebRequest();

            float timer = Time.realtimeSinceStartup;
            // Polling each frame lets OnProgress receive uploadProgress (0 to 1) while the upload
            // runs. The loop also exits as soon as an error appears, even if isDone is still
            // false.
            while (!request.isDone && string.IsNullOrEmpty(request.error)) {
                if (cmd.OnProgress != null) {
                    cmd.OnProgress(request.uploadProgress);
                }

                yield return new WaitForEndOfFrame();
            }
            // Elapsed real time in seconds; a start at 10.200 and an end at 11.450 log as 1.250.
            timer = Time.realtimeSinceStartup - timer;

            Debug.LogFormat("<b>############### REQUEST RESPONSE ############### >> Response Time: {6}</b>" +
            "\nisDone: {0}" +
            "\nTime: {1}" +
            "\nNewtwork Error:{2}" +
            "\nHTTP Error: {3}" +
            "\nResponse Code: {4}" +
            "\nError: {5}"
            , request.isDone, timer.ToString("0.000"), request.isNetworkError, request.isHttpError, request.responseCode, request.error, timer.ToString("0.000s"));
			
            // If the loop exited on an error before completion, the request is aborted here so it
            // stops.
            if (!request.isDone) {
                request.Abort();
            }

            // Success needs completion with no error. HTTP error statuses also set error, so a 404
            // or 500 body is never passed on and the handler gets an empty string.
            bool requestSuccess = request.isDone && string.IsNullOrEmpty(request.error);
            if (cmd.OnProcessData != null) {
                string data = string.Empty;
                if (requestSuccess) {
                    // The body is decoded as UTF-8 text, which every handler below parses as JSON.
                    data = System.Text.Encoding.UTF8.GetString(request.downloadHandler.data);
                }
				Debug.LogFormat("#REQUEST RESPONSE -> {0}", data);
                // A throwing handler is logged and swallowed, so the command is still disposed and
                // the queue keeps moving.
                try {
                    cmd.OnProcessData(cmd, data);
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }
            // Disposal comes after the handler, so the handler and OnFinish can still read the
            // command's fields.
            cmd.Dispose();

            request.Dispose();

            // Cleared before ExecuteNext so the next command starts from an idle state; with
            // nothing queued, the service waits for the next AddCommand.
            busy = false;

            ExecuteNext();
        }

        /// <summary>
        /// Sends the amount as decimal text (50 becomes "50") together with the user and item
        /// fields. SpendCoins sends the same four fields to a different endpoint, and both use
        /// ProcessGems.
        /// </summary>
        public void AddCoins(string userId, int amount, string item, string subItem, Action<bool, IWebResponse> callback) {
            WebCommand cmd = new WebCommand(URL_ADD_COINS, WebCommand.Method.POST, null, callback);
            cmd.OnProcessData = ProcessGems;
            cmd.AddParam("coins", amount.ToString(), WebCommand.DataType.STRING);
            cmd.AddParam("user_id_related", userId, WebCommand.DataType.STRING);
            cmd.AddParam("item", item, WebCommand.DataType.STRING);
            cmd.AddParam("sub_item", subItem, WebCommand.DataType.STRING);
            AddCommand(cmd);
        }

        /// <summary>
        /// Same fields and handler as AddCoins; only the endpoint differs, and the amount is passed
        /// through unchanged.
        /// </summary>
        public void SpendCoins(string userId, int amount, string item, string subItem, Action<bool, IWebResponse> callback) {
            WebCommand cmd = new WebCommand(URL_USE_COINS, WebCommand.Method.POST, null, callback);
            cmd.OnProcessData = ProcessGems;
            cmd.AddParam("coins", amount.ToString(), WebCommand.DataType.STRING);
            cmd.AddParam("user_id_related", userId, WebCommand.DataType.STRING);
            cmd.AddParam("item", item, WebCommand.DataType.STRING);
            cmd.AddParam("sub_item", subItem, WebCommand.DataType.STRING);
            AddCommand(cmd);
        }

        /// <summary>
        /// Parses with JsonHelper instead of JsonConvert. A parse failure or a null result ends in
        /// the catch, leaving success false and data possibly null.
        /// </summary>
        private void ProcessGems(WebCommand cmd, string strData) {
            EmptyWebResponse data = null;
            bool success = false;
            try {
                data = JsonHelper.Deserialize<EmptyWebResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessGems :: Error -> {0}", e.StackTrace);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Requests one page of uploads for a model in a category. The sorting panel's post data is
        /// a JSON array that ExecuteCommand expands into repeated sort[] fields, and the page size
        /// comes from BuildConfig.
        /// </summary>
        internal void GetModelList(string category, string modelId, int page, Action<bool, IWebResponse> callbackFinish) {
            var query = new WebCommand(URL_LIST_GALLERY, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("model_id", modelId, WebCommand.DataType.STRING);
            query.AddParam("category", category, WebCommand.DataType.STRING);
            query.AddParam("sort[]", GallerySortingPanel.Instance.SortingPostData, WebCommand.DataType.ARRAY);
            query.AddParam("current_page", page.ToString(), WebCommand.DataType.STRING);
            query.AddParam("limit", BuildConfig.GalleryItemsPerPage.ToString(), WebCommand.DataType.STRING);
            query.OnProcessData = ProcessGalleryList;
            AddCommand(query);
        }

        /// <summary>
        /// Same endpoint and handler as GetModelList, but it leaves out model_id and adds
        /// group_by_model=1 and the panel's order_model string.
        /// </summary>
        internal void GetCategoryModels(string category, int page, Action<bool, IWebResponse> callbackFinish) {
            var query = new WebCommand(URL_LIST_GALLERY, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("category", category, WebCommand.DataType.STRING);
            query.AddParam("sort[]", GallerySortingPanel.Instance.SortingPostData, WebCommand.DataType.ARRAY);
            query.AddParam("current_page", page.ToString(), WebCommand.DataType.STRING);
            query.AddParam("group_by_model", "1", WebCommand.DataType.STRING);
            query.AddParam("order_model", GallerySortingPanel.Instance.CurrentSortingStr, WebCommand.DataType.STRING);
            query.AddParam("limit", BuildConfig.GalleryItemsPerPage.ToString(), WebCommand.DataType.STRING);
            query.OnProcessData = ProcessGalleryList;
            AddCommand(query);
        }

        /// <summary>
        /// Filters by phone_id. With getAll the limit is int.MaxValue (2147483647), asking for
        /// every item in one page; otherwise the configured page size is used.
        /// </summary>
        internal void GetUserModels(string phoneId, int page, Action<bool, IWebResponse> callbackFinish, bool getAll = false) {
            var query = new WebCommand(URL_LIST_GALLERY, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("phone_id", phoneId, WebCommand.DataType.STRING);
            query.AddParam("sort[]", GallerySortingPanel.Instance.SortingPostData, WebCommand.DataType.ARRAY);
            query.AddParam("current_page", page.ToString(), WebCommand.DataType.STRING);
            query.AddParam("order_model", GallerySortingPanel.Instance.CurrentSortingStr, WebCommand.DataType.STRING);
            if (getAll) {
                query.AddParam("limit", int.MaxValue.ToString(), WebCommand.DataType.STRING);
            } else {
                query.AddParam("limit", BuildConfig.GalleryItemsPerPage.ToString(), WebCommand.DataType.STRING);
            }
            query.OnProcessData = ProcessGalleryList;
            AddCommand(query);
        }

        /// <summary>
        /// Shared by the three gallery-list requests. The empty string that ExecuteCommand passes
        /// on any failure skips parsing and goes straight to OnFinish(false, null).
        /// </summary>
        private void ProcessGalleryList(WebCommand cmd, string strData) {
            GalleryDataResponse data = null;
            bool success = false;
            if (strData == string.Empty) {
                Debug.Log("Return");
                if (cmd.OnFinish != null) {
                    cmd.OnFinish(success, data);
                }
                return;
            }
            Debug.Log("ProcessGalleryList :: " + strData + "+");
            try {
                data = JsonConvert.DeserializeObject<GalleryDataResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogErrorFormat("ProcessGalleryList Error :: {0}\n{1}", e.Message, e.StackTrace);
            }
            if (cmd.OnFinish != null) {
                cmd.OnFinish(success, data);
            }
        }

        /// <summary>
        /// Unlike GetUserData, this sends no explicit ids; its fields come from AddUserData(false).
        /// </summary>
        internal void GetLocalUserData(Action<bool, IWebResponse> callbackFinish) {
            WebCommand query = new WebCommand(URL_GET_USER, WebCommand.Method.POST, null, callbackFinish);
            query.AddUserData(false);
            query.OnProcessData = ProcessGetUserData;
            AddCommand(query);
        }

        /// <summary>
        /// Null or empty ids are left out, and the social ids are sent only when addSocial is true.
        /// For example, addSocial false with a fb id set sends only phone_id, and all-empty ids
        /// send a request with no fields.
        /// </summary>
        internal void GetUserData(string phoneId, string googleId, string fbId, Action<bool, IWebResponse> callbackFinish, bool addSocial = false) {
            WebCommand query = new WebCommand(URL_GET_USER, WebCommand.Method.POST, null, callbackFinish);

            if (!string.IsNullOrEmpty(phoneId)) {
                query.AddParam("phone_id", phoneId, WebCommand.DataType.STRING);
            }

            if (addSocial) {
                if (!string.IsNullOrEmpty(fbId)) {
                    query.AddParam("fb_id", fbId, WebCommand.DataType.STRING);
                }
                if (!string.IsNullOrEmpty(googleId)) {
                    query.AddParam("google_id", googleId, WebCommand.DataType.STRING);
                }
            }

            query.OnProcessData = ProcessGetUserData;
            AddCommand(query);
        }

        private void ProcessGetUserData(WebCommand cmd, string strData) {
            GetUserResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<GetUserResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                // Removes a fixed script-folder prefix from the stack trace to shorten the logged
                // text.
                Debug.LogFormat("ProcessGetUserData Error :: {0}\n{1}\n{2}", strData, e.Message, e.StackTrace.Replace("/Users/developer/dev/Unity/project/Assets/Rallavio/Scripts", string.Empty));
            }
            if (cmd.OnFinish != null) {
                cmd.OnFinish(success, data);
            }
        }

        /// <summary>
        /// The whole Extra object is serialized into one JSON string sent as user_data, followed by
        /// the fields from AddUserData(true).
        /// </summary>
        internal void SaveUser(UserData user, Action<bool, IWebResponse> callbackFinish) {
            WebCommand query = new WebCommand(URL_CREATE_USER, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("user_data", JsonConvert.SerializeObject(user.Extra), WebCommand.DataType.STRING);
            query.AddUserData(true);
            query.OnProcessData = ProcessSaveUserData;
            AddCommand(query);
        }

        /// <summary>
        /// Same pattern as the other handlers: an empty or invalid body leaves success false.
        /// </summary>
        private void ProcessSaveUserData(WebCommand cmd, string strData) {
            EmptyWebResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<EmptyWebResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessSaveUserData Error :: {0}\n{1}", e.Message, strData);
                Debug.LogError(e.StackTrace);
            }
            if (cmd.OnFinish != null) {
                cmd.OnFinish(success, data);
            }
        }

        /// <summary>
        /// This is the only request here that passes a progress callback. A bad imagePathFS fails
        /// while the form is built, before any network call, and still reaches OnFinish with
        /// success false.
        /// </summary>
        internal void UploadImage(PortifolioData galleryData, Action<bool, IWebResponse> callbackFinish, Action<float> callbackProgress = null) {
            var query = new WebCommand(URL_GALLERY_UPLOAD, WebCommand.Method.POST, callbackProgress, callbackFinish);
            query.AddParam("original_image", galleryData.imagePathFS, WebCommand.DataType.IMAGE);
            query.AddParam("category", galleryData.category, WebCommand.DataType.STRING);
            query.AddParam("model_id", galleryData.model, WebCommand.DataType.STRING);
            query.AddParam("model_data", galleryData.saveData, WebCommand.DataType.STRING);
            query.AddUserData(true);
            query.OnProcessData = ProcessUploadImage;
            AddCommand(query);
        }

        /// <summary>
        /// true posts to the public endpoint and false to the private one; both use
        /// ProcessEnableImage.
        /// </summary>
        internal void EnableUpload(string uploadId, bool enable, Action<bool, IWebResponse> callback) {
            string url = enable ? URL_SET_UPLOAD_PUBLIC : URL_SET_UPLOAD_PRIVATE;
            var query = new WebCommand(url, WebCommand.Method.POST, null, callback);
            query.AddParam("upload_id", uploadId, WebCommand.DataType.STRING);
            query.AddUserData(true);
            query.OnProcessData = ProcessEnableImage;
            AddCommand(query);
        }

        private void ProcessEnableImage(WebCommand cmd, string strData) {
            EmptyWebResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<EmptyWebResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                // Uses the same PostToGallery log tag as ProcessUploadImage, so these logs can
                // only be told apart by their data.
                Debug.LogFormat("PostToGallery Error :: {0}\n{1}", e.Message, strData);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// With the empty body from a failed request, DeserializeObject returns null and reading
        /// Success throws into the catch, so OnFinish gets (false, null). Most handlers here fail
        /// the same way.
        /// </summary>
        private void ProcessUploadImage(WebCommand cmd, string strData) {
            UploadToGalleryResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<UploadToGalleryResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("PostToGallery Error :: {0}\n{1}", e.Message, strData);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Sends the upload id plus the fields from AddUserData(false).
        /// </summary>
        internal void LikeModel(UploadData uploadData, Action<bool, IWebResponse> onLikeModel) {
            var query = new WebCommand(URL_LIKE_MODEL, WebCommand.Method.POST, null, onLikeModel);
            query.AddParam("upload_id", uploadData.UploadId, WebCommand.DataType.STRING);
            query.AddUserData(false);
            query.OnProcessData = ProcessLikeModel;
            AddCommand(query);
        }

        /// <summary>
        /// The raw body is logged before parsing, so it shows up even when parsing fails.
        /// </summary>
        private void ProcessLikeModel(WebCommand cmd, string strData) {
            LikeModelResponse data = null;
            bool success = false;
            try {
                Debug.LogFormat("ProcessLikeModel :: {0}", strData);
                data = JsonConvert.DeserializeObject<LikeModelResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessLikeModel Error :: {0}", e.Message);
                Debug.LogError(e.StackTrace);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// The liked user is given by phone_id_liked; the response is parsed by ProcessLikeUser,
        /// also as LikeModelResponse.
        /// </summary>
        internal void LikeUser(string phoneId, Action<bool, IWebResponse> callback) {
            var query = new WebCommand(URL_LIKE_USER, WebCommand.Method.POST, null, callback);
            query.AddParam("phone_id_liked", phoneId, WebCommand.DataType.STRING);
            query.AddUserData(false);
            query.OnProcessData = ProcessLikeUser;
            AddCommand(query);
        }

        /// <summary>
        /// Its log lines carry the ProcessLikeModel tag, so user likes and model likes share log
        /// labels.
        /// </summary>
        private void ProcessLikeUser(WebCommand cmd, string strData) {
            LikeModelResponse data = null;
            bool success = false;
            try {
                Debug.LogFormat("ProcessLikeModel :: {0}", strData);
                data = JsonConvert.DeserializeObject<LikeModelResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessLikeModel Error :: {0}", e.Message);
                Debug.LogError(e.StackTrace);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Records a download for the upload id; the reply is parsed as DeleteModelResponse.
        /// </summary>
        internal void DownloadModel(UploadData uploadData, Action<bool, IWebResponse> onDownloadModel) {
            var query = new WebCommand(URL_DOWNLOAD_MODEL, WebCommand.Method.POST, null, onDownloadModel);
            query.AddParam("upload_id", uploadData.UploadId, WebCommand.DataType.STRING);
            query.AddUserData(false);
            query.OnProcessData = ProcessDownloadModel;
            AddCommand(query);
        }

        private void ProcessDownloadModel(WebCommand cmd, string strData) {
            Debug.LogFormat("ProcessDownloadModel :: {0}", strData);
            DeleteModelResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<DeleteModelResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessDownloadModel Error :: {0}", e.Message);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Sends no params at all; only the endpoint and the handler are set.
        /// </summary>
        internal void UpdateRanking(Action<bool, IWebResponse> callback) {
            var query = new WebCommand(URL_UPDATE_RANKING, WebCommand.Method.POST, null, callback);
            query.OnProcessData = ProcessUpdateRanking;
            AddCommand(query);
        }

        /// <summary>
        /// Its error log uses the ProcessDownloadModel tag.
        /// </summary>
        private void ProcessUpdateRanking(WebCommand cmd, string strData) {
            UpdateRankingResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<UpdateRankingResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessDownloadModel Error :: {0}", e.Message);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Unlike most upload actions, this makes no AddUserData call; only upload_id is sent.
        /// </summary>
        internal void DeleteModel(UploadData uploadData, Action<bool, IWebResponse> callbackFinish) {
            var query = new WebCommand(URL_DELETE_MODEL, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("upload_id", uploadData.UploadId, WebCommand.DataType.STRING);
            query.OnProcessData = ProcessDeleteModel;
            AddCommand(query);
        }

        private void ProcessDeleteModel(WebCommand cmd, string strData) {
            DeleteModelResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<DeleteModelResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessDeleteModel Error :: {0}\n{1}", e.Message, e.StackTrace);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Sends only the page number; the handler parses the reply with JsonHelper.
        /// </summary>
        internal void GetRanking(int page, Action<bool, IWebResponse> callbackFinish) {
            var query = new WebCommand(URL_GET_RANKING, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("current_page", page.ToString(), WebCommand.DataType.STRING);
            query.OnProcessData = ProcessRanking;
            AddCommand(query);
        }

        /// <summary>
        /// Logs the command and body first, then parses with JsonHelper like ProcessGems.
        /// </summary>
        private void ProcessRanking(WebCommand cmd, string strData) {
            Debug.LogFormat("ProcessRanking() :: {0}\n{1}", cmd, strData);
            RankingResponse data = null;
            bool success = false;
            try {
                data = JsonHelper.Deserialize<RankingResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogErrorFormat("ProcessRanking() :: ERROR: {0}\n{1}", e.Message, e.StackTrace);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Pages through likes for one upload; the handler checks for an empty body before parsing.
        /// </summary>
        internal void GetLikesList(UploadData uploadData, int page, Action<bool, IWebResponse> callbackFinish) {
            var query = new WebCommand(URL_GET_LIKES_LIST, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("upload_id", uploadData.UploadId, WebCommand.DataType.STRING);
            query.AddParam("current_page", page.ToString(), WebCommand.DataType.STRING);
            query.OnProcessData = ProcessLikesList;
            AddCommand(query);
        }

        /// <summary>
        /// The ids are serialized to a JSON array, and the ARRAY case expands them back into
        /// repeated fields. For example, {"3","7"} sends upload_ids[]=3 and upload_ids[]=7.
        /// </summary>
        internal void GetUploadListInfo(string[] uploadIds, Action<bool, IWebResponse> callbackFinish) {
            var query = new WebCommand(URL_LIST_GALLERY, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("upload_ids[]", JsonConvert.SerializeObject(uploadIds), WebCommand.DataType.ARRAY);
            query.OnProcessData = ProcessUploadListInfo;
            AddCommand(query);
        }

        private void ProcessUploadListInfo(WebCommand cmd, string strData) {
            GalleryDataResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<GalleryDataResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessUploadListInfo Error :: {0}\n{1}", e.Message, e.StackTrace);
            }
            if (cmd.OnFinish != null) {
                cmd.OnFinish(success, data);
            }
        }

        /// <summary>
        /// Picks the endpoint from the current state: Highlight == 1 calls unset, and any other
        /// value calls set. The local Highlight value is not changed here.
        /// </summary>
        internal void HightlightModel(UploadData uploadData, Action<bool, IWebResponse> callbackFinish) {
            string url = (uploadData.Highlight == 1) ? URL_UNHIGHLIGHT_MODEL : URL_HIGHLIGHT_MODEL;
            var query = new WebCommand(url, WebCommand.Method.POST, null, callbackFinish);
            query.AddParam("upload_id", uploadData.UploadId, WebCommand.DataType.STRING);
            query.OnProcessData = ProcessHighlightModel;
            AddCommand(query);
        }

        private void ProcessHighlightModel(WebCommand cmd, string strData) {
            Debug.LogFormat("ProcessHighlightModel :: {0}", strData);
            HighlightModelResponse data = null;
            bool success = false;
            try {
                data = JsonConvert.DeserializeObject<HighlightModelResponse>(strData);
                success = data.Success;
            } catch (Exception e) {
                Debug.LogFormat("ProcessHighlightModel Error :: {0}", e.Message);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Checks for empty data explicitly, so a failed request logs an error (tagged
        /// ProcessDownloadModel) and calls OnFinish(false, null) without throwing.
        /// </summary>
        internal void ProcessLikesList(WebCommand cmd, string strData) {
            Debug.LogFormat("ProcessLikesList :: {0}", strData);
            ListOfLikesResponse data = null;
            bool success = false;
            try {
                if (!string.IsNullOrEmpty(strData)) {
                    data = JsonConvert.DeserializeObject<ListOfLikesResponse>(strData);
                    success = data.Success;
                } else {
                    Debug.LogErrorFormat("ProcessDownloadModel :: ERROR -> Empty Data {0}", strData);
                }
            } catch (Exception e) {
                Debug.LogFormat("ProcessLikesList Error :: {0}\n{1}", e.Message, e.StackTrace);
            }
            cmd.OnFinish(success, data);
        }

        /// <summary>
        /// Finds the scene's WebServices on first use and returns null if there is none. Unity's ==
        /// null is also true for a destroyed component, so the search runs again on later calls
        /// until one is found.
        /// </summary>
        public static WebServices Instance {
            get {
                if (_instance == null) {
                    _instance = UnityEngine.Object.FindObjectOfType<WebServices>();
                }
                return _instance;
            }
        }
    }
}
