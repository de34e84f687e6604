/*
 * Signs the user in with a Facebook account, asking only for the public profile, stores the
 * account id and first name in WebCommand, and reports success or failure to the waiting callers
 * once. Login starts the SDK login, AuthCallback requests first_name through the Graph API, and
 * OnGetUserName decides the result.
 */
namespace Rallavio.Social {
	using UnityEngine;
	using Facebook.Unity;
	using System;
	using System.Collections.Generic;

	using Rallavio.Communication;

	public class FacebookBinding:MonoBehaviour {

		private static FacebookBinding _instance;
		public static FacebookBinding Instance{
			get{
				if(_instance == null){
					// Found in the scene on first access; it stays null if no such object exists.
					_instance = GameObject.FindObjectOfType<FacebookBinding>();
				}

				return _instance;
			}
		}

		void Awake(){

			if(!FB.IsInitialized){

				FB.Init(InitCallback, OnHideUnity);

			}else{
				FB.ActivateApp();
			}
		}

		void InitCallback(){
			
			if(FB.IsInitialized){
				
				FB.ActivateApp();

			}else{
				Debug.Log("Failed to Initialize the Facebook SDK");
			}
		}

		void OnHideUnity(bool isGameShown){
			
			if(!isGameShown){
				
				// The game is paused while the SDK hides it and resumed when it is shown again.
				Time.timeScale = 0;

			}else{

				Time.timeScale = 1;
			}
		}

		Action<bool> loginCallback;

		public void Login (Action<bool> callback) {
			// Callbacks are combined, so every caller waiting before a result arrives is notified
			// together.
			loginCallback += callback;
		
			var perms = new List<string>(){"public_profile"};
			FB.LogInWithReadPermissions(perms, AuthCallback);
		}

		void AuthCallback (ILoginResult result) {
			if (FB.IsLoggedIn) {
				
				var aToken = AccessToken.CurrentAccessToken;
				Debug.Log (aToken.UserId);
				foreach (string perm in aToken.Permissions) {
					Debug.Log (perm);
				}
	
				WebCommand.FacebookID = aToken.UserId;

				FB.API("/me?fields=first_name", HttpMethod.GET, OnGetUserName);


			} else {
				
				Debug.Log("User cancelled login");
				LoginCallback(false);
			}
		}

		void OnGetUserName( IGraphResult result  ){

			string name = string.Empty;

			if( !string.IsNullOrEmpty(result.Error) ){
				name = "Error Response:\n" + result.Error;
				LoginCallback(false);
			}else if(!FB.IsLoggedIn){
				
				name = "Login cancelled by Player";
				LoginCallback(false);

			}else{

				List<string> keys = new List<string>( result.ResultDictionary.Keys );

				
				// A reply counts as success only when it contains a first_name field.
				if( keys.Contains("first_name") ){

					WebCommand.FacebookName = result.ResultDictionary["first_name"].ToString();
					

					print("your name is: " + WebCommand.FacebookName);
					LoginCallback(true);
				}else{
					LoginCallback(false);
				}
			}
		}

		void LoginCallback(bool success){
			if(loginCallback != null){
				loginCallback(success);
				// Cleared after one call, so a later result cannot notify the same callers again.
				loginCallback = null;
			}
		}

		public void Logout(){

			FB.LogOut();

			WebCommand.FacebookID = string.Empty;
			WebCommand.FacebookName = string.Empty;
			WebCommand.PhoneID = string.Empty;
		}
	}
}
