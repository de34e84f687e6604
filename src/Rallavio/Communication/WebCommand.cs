using System;
using System.Collections.Generic;
using Rallavio.Communication.Model;
using UnityEngine;

namespace Rallavio.Communication {
    /// <summary>
    /// One request for WebServices' queue: the url, the form to post and the callbacks. The static
    /// part holds who this player is; AddUserData sends it with a request.
    /// </summary>
    [Serializable]
    public class WebCommand {
        public enum Method {
            POST
        }

        public enum DataType {
            STRING,
            IMAGE,
            ARRAY
        }

        [Serializable]
        public class FormData {
            public string data;
            public DataType dataType;
        }

        const string PREFS_FACEBOOK_ID = "WEB_FACEBOOK_ID";
        const string PREFS_FACEBOOK_NAME = "WEB_FACEBOOK_NAME";
        const string PREFS_GOOGLE_ID = "WEB_GOOGLE_ID";
        const string PREFS_PHONE_ID = "WEB_PHONE_ID";

        /// <summary>The device's id unless an account linked from another phone set its own (kept until log out).</summary>
        public static string PhoneID {
            get {
                string phoneId = PlayerPrefs.GetString(PREFS_PHONE_ID, string.Empty);
                return string.IsNullOrEmpty(phoneId) ? SystemInfo.deviceUniqueIdentifier : phoneId;
            }
            set { PlayerPrefs.SetString(PREFS_PHONE_ID, value); }
        }

        public static string FacebookID {
            get { return PlayerPrefs.GetString(PREFS_FACEBOOK_ID, string.Empty); }
            set { PlayerPrefs.SetString(PREFS_FACEBOOK_ID, value); }
        }

        public static string FacebookName {
            get { return PlayerPrefs.GetString(PREFS_FACEBOOK_NAME, string.Empty); }
            set { PlayerPrefs.SetString(PREFS_FACEBOOK_NAME, value); }
        }

        public static string GoogleID {
            get { return PlayerPrefs.GetString(PREFS_GOOGLE_ID, string.Empty); }
            set { PlayerPrefs.SetString(PREFS_GOOGLE_ID, value); }
        }

        public string url;
        public Method method;
        public Dictionary<string, FormData> form = new Dictionary<string, FormData>();

        public Action<float> OnProgress;
        public Action<bool, IWebResponse> OnFinish;
        public Action<WebCommand, string> OnProcessData;

        public WebCommand(string url, Method method, Action<float> onProgress, Action<bool, IWebResponse> onFinish) {
            this.url = url;
            this.method = method;
            OnProgress = onProgress;
            OnFinish = onFinish;
        }

        public void AddParam(string key, string value, DataType dataType) {
            form[key] = new FormData { data = value, dataType = dataType };
        }

        /// <summary>Sends the phone id, and with social also the Facebook and Google ids.</summary>
        public void AddUserData(bool social) {
            AddParam("phone_id", PhoneID, DataType.STRING);
            if (social) {
                AddParam("fb_id", FacebookID, DataType.STRING);
                AddParam("google_id", GoogleID, DataType.STRING);
            }
        }

        public void Dispose() {
            form.Clear();
            OnProgress = null;
            OnFinish = null;
            OnProcessData = null;
        }
    }
}
