// Stand-in for the Facebook SDK for Unity (Facebook.Unity): the sign-in stand-in. No Facebook
// server is reachable. Init answers; logging in signs in a local user whose name is the setting
// GAME_FB_USER (default "Local Player"; FB.LocalUserName for tests), with a user id made from
// that name, so the same name always gives the same id; FB.API("/me?fields=...") answers that
// user's id and the name fields asked for; LogOut signs out. FB.Canvas.Pay never pays: it answers
// an error. Callbacks come on the next frame of the engine loop, as the SDK's would. The SDK's
// example menus run their GUI in the OnGUI pass; the console presses and types in them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Facebook.Unity
{
    public delegate void InitDelegate();
    public delegate void HideUnityDelegate(bool isUnityShown);
    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod { GET }

    public interface IResult
    {
        string Error { get; }
        IDictionary<string, object> ResultDictionary { get; }
    }

    public interface ILoginResult : IResult { }
    public interface IGraphResult : IResult { }
    public interface IPayResult : IResult { }

    class Result : ILoginResult, IGraphResult, IPayResult
    {
        public string Error { get; set; }
        public IDictionary<string, object> ResultDictionary { get; set; } = new Dictionary<string, object>();
    }

    public class AccessToken
    {
        public static AccessToken CurrentAccessToken { get; internal set; }
        public string UserId { get; internal set; }
        public IEnumerable<string> Permissions { get; internal set; }
    }

    public static class FB
    {
        /// <summary>The local user's name: the setting GAME_FB_USER, else "Local Player".</summary>
        public static string LocalUserName { get; set; } = Environment.GetEnvironmentVariable("GAME_FB_USER") ?? "Local Player";

        public static bool IsInitialized { get; private set; }
        public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }

        public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
        {
            IsInitialized = true;
            if (onInitComplete != null) EngineHost.Post(() => onInitComplete());
        }

        public static void ActivateApp() { }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            AccessToken.CurrentAccessToken = new AccessToken { UserId = UserId(LocalUserName), Permissions = (permissions ?? new string[0]).ToList() };
            Answer(callback, new Result());
        }

        public static void LogOut() { AccessToken.CurrentAccessToken = null; }

        /// <summary>Answers "/me" for the signed-in user: id, and first_name, last_name, name when asked.</summary>
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
        {
            Result result = new Result();
            string path = query.Split('?')[0];
            if (!IsLoggedIn) result.Error = "An active access token must be used to query information about the current user.";
            else if (path != "/me") result.Error = "Unknown path components: " + path;
            else
            {
                string name = LocalUserName;
                int space = name.IndexOf(' ');
                result.ResultDictionary["id"] = AccessToken.CurrentAccessToken.UserId;
                string fields = query.Contains("fields=") ? query.Substring(query.IndexOf("fields=") + 7) : "name";
                foreach (string field in fields.Split('&')[0].Split(','))
                {
                    if (field == "name") result.ResultDictionary[field] = name;
                    if (field == "first_name") result.ResultDictionary[field] = space < 0 ? name : name.Substring(0, space);
                    if (field == "last_name") result.ResultDictionary[field] = space < 0 ? "" : name.Substring(space + 1);
                }
            }
            Answer(callback, result);
        }

        /// <summary>A numeric id like Facebook's, the same for the same name.</summary>
        static string UserId(string name)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
            return (100000000000000UL + BitConverter.ToUInt64(hash, 0) % 900000000000000UL).ToString();
        }

        static void Answer<T>(FacebookDelegate<T> callback, Result result) where T : IResult
        {
            if (callback != null) EngineHost.Post(() => callback((T)(IResult)result));
        }

        public static class Canvas
        {
            public static void Pay(string product, string action = "purchaseitem", int quantity = 1, int? quantityMin = null, int? quantityMax = null, string requestId = null, string pricepointId = null, string testCurrency = null, FacebookDelegate<IPayResult> callback = null)
            {
                Answer(callback, new Result { Error = "Payments are not available here." });
            }
        }
    }
}

namespace Facebook.Unity.Example
{
    /// <summary>
    /// The SDK example's base. Nothing is drawn: a label pressed from the console (Pressed) makes
    /// Button answer true once, and text typed for a label (Typed, by the label without its
    /// trailing spaces) fills LabelAndTextField's text once.
    /// </summary>
    public class ConsoleBase : MonoBehaviour
    {
        public static string Pressed;
        public static readonly Dictionary<string, string> Typed = new Dictionary<string, string>();

        protected bool Button(string label)
        {
            if (Pressed != label) return false;
            Pressed = null;
            return true;
        }

        protected void LabelAndTextField(string label, ref string text)
        {
            if (Typed.Remove(label.Trim(), out string typed)) text = typed;
        }
    }

    /// <summary>An example menu: its GUI runs in each frame's OnGUI pass.</summary>
    public abstract class MenuBase : ConsoleBase
    {
        protected abstract void GetGui();

        void OnGUI()
        {
            GetGui();
        }

        protected void HandleResult(IResult result)
        {
            Debug.Log(result == null ? "Null Response" : !string.IsNullOrEmpty(result.Error) ? "Error Response:\n" + result.Error : "Success Response");
        }
    }
}
