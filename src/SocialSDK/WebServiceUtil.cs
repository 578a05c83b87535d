/*
 * Sends the friend-list request and handles replies for login, friend list and friend changes,
 * reporting each result back to SocialSDKImpl through its Notify methods. Coroutines need a
 * MonoBehaviour, so InitWebService lazily creates one persistent hidden GameObject whose
 * WebServiceHandler component runs every request. Each coroutine waits for the WWW download, maps
 * a network error to -1, a reply with return_code 1 to success, and anything else to a failure
 * code. It disposes the downloader on every path.
 */
using UnityEngine;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System;
using NSimpleJson;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SocialSDK {
	
	internal static class WebServiceUtil {
		
		private class WebServiceHandler : MonoBehaviour {
			
			public IEnumerator loginToWebService(WWW downloader, SocialSDKImpl impl) {

                yield return downloader;

                if (downloader.error != null)
                {
                    impl.NotifyLoginToWebService(-1, 0);
                    downloader.Dispose();
                    yield break;
                }

                if (downloader.isDone)
                {
                    // The casts assume the parser returns the root as a JsonObject and integer
                    // numbers boxed as long; success needs return_code equal to 1 and a social_id
                    // key.
                    JsonObject json = (JsonObject)SimpleJson.DeserializeObject(downloader.text);
                    object ret_code = 0;
                    if (json != null 
					&& json.TryGetValue("return_code", out ret_code) && (long)ret_code == 1
					&& json.ContainsKey("social_id"))//登陆平台成功，得到社交id，告知外部可以用这个id正常使用社交服务
                    {   
						impl.NotifyLoginToWebService(1, (long)json["social_id"]);
						downloader.Dispose();
						yield break;
					}
                }
				impl.NotifyLoginToWebService(-2, 0);
				downloader.Dispose();
			}

			public IEnumerator LoadFriendsFromWebService(WWW downloader, SocialSDKImpl impl) {

				yield return downloader;

				if (downloader.error != null) 
				{
					impl.NotifyLoadFriendsFromWebService(-1);
					downloader.Dispose();
					yield break;
				}

				if (downloader.isDone) { //1代表成功获取，将获取到的好友信息填充进list

					JsonObject json = (JsonObject)SimpleJson.DeserializeObject(downloader.text);
                    object ret_code = 0;
                    if (json != null
                    && json.TryGetValue("return_code", out ret_code) && (long)ret_code == 1)
					{
						if (json.ContainsKey("total_count"))
						{
							impl.FriendsTotal = (int)((long)json["total_count"]);
						}
						JsonArray dataArray = (JsonArray)json["data"];
                        if (dataArray != null) {
							List<UserInfo> friendList = new List<UserInfo>();
                            for(int i = 0; i < dataArray.Count; i++)
							{
								// Each element is an array of five strings in this order: social
								// id, partner id, open id, nick name, picture URL. An unparsable
								// social id leaves socialId at 0.
								JsonArray u = (JsonArray)dataArray[i];
								UserInfo e = new UserInfo(0);
								long.TryParse((string)u[0], out e.socialId);
								e.partnerId = (string)u[1];
								e.openId = (string)u[2];
								e.nickName = (string)u[3];
								e.pictureUrl = (string)u[4];
                                friendList.Add(e);
							}									

							// New friends are appended after the current snapshot through the
							// working buffer; GetFriends is called here for the array and may also
							// queue a fetch. An empty data array still reports success.
							if (friendList.Count > 0){
								impl.FriendList.AddRange(impl.GetFriends());
								impl.FriendList.AddRange(friendList);
								impl.RefreshFriends();
							}

							impl.NotifyLoadFriendsFromWebService(1);		
							downloader.Dispose();				
							yield break;
						}
					}
					if (json != null) json.Clear();
				}
				
				impl.NotifyLoadFriendsFromWebService(-2);
				downloader.Dispose();
			}

			public IEnumerator FriendsChangedToWebService(WWW downloader, SocialSDKImpl impl) {
                yield return downloader;
                if (downloader.error != null) {
                    impl.NotifyFriendsChanged(-1);
                    downloader.Dispose();
                    yield break;
                }

                if (downloader.isDone) { //1代表成功获取，将获取到的好友信息填充进list

                    JsonObject json = (JsonObject)SimpleJson.DeserializeObject(downloader.text);
                    object ret_code = 0;
                    if ((json != null)
                        && json.TryGetValue("return_code", out ret_code)
                      && (long)ret_code == 1)
                    {
                        impl.NotifyFriendsChanged(1);
                        json.Clear();
                        downloader.Dispose();
                        yield break;
                    }
                }
                // A reply without return_code 1 reports 2, which NotifyFriendsChanged treats as
                // handled, dropping the oldest pending change; a network error reports -1 and
                // keeps it.
                impl.NotifyFriendsChanged(2);
                downloader.Dispose();
            }
		}

		private static WebServiceHandler sWebHandler; // MonoBehaviour of WebServiceHandler

		private static GameObject sWebGo = null; // used to create the MonoBehaviour

		/// <summary>
		/// Requires Me.extensions to be non-null. A token inside it becomes the access_token
		/// argument; a parse failure is logged, and the request goes out without the argument.
		/// </summary>
		public static void LoadFriendListFromWebServer(SocialSDKImpl impl) {

			InitWebService ();

			StringBuilder baseParams = new StringBuilder ();
			
			// get timestamp and arguments
			long timestamp = DateTimeUtil.toUTP (DateTime.Now);
			string arguments = string.Empty;
			if (impl.Me.extensions.Length > 0) {
				try{
				JsonObject extensions = (JsonObject)SimpleJson.DeserializeObject(impl.Me.extensions);
				if (extensions.ContainsKey ("token")) {

					JsonObject accountInfo = new JsonObject();
					accountInfo.Add ("access_token", (string)extensions["token"]);
					arguments = accountInfo.ToString ();
					accountInfo.Clear ();
				}
                extensions.Clear();
                }catch(Exception e)
                {
                    Debug.LogErrorFormat("extensions: {0}", e.Message);
                }

			}

			// The signature input is the plain concatenation of these values with the raw argument
			// JSON. For social id 42, partner p, no token, timestamp T and key K, it is 42p110
			// followed by T and K.
			baseParams.Append (impl.Me.socialId);
            baseParams.Append(impl.partnerID);
            if (!string.IsNullOrEmpty(arguments))
            {
                baseParams.Append(arguments);
            }
            baseParams.Append(1);//page
            baseParams.Append(10);//page count
            baseParams.Append(timestamp);
			baseParams.Append(impl.signKey);

			string sign = MD5Encode (UTF8Encoding.UTF8.GetBytes (baseParams.ToString ()));

			// Only 24 characters of the 32-character lowercase hex digest, starting at index 3,
			// are sent as sign; the argument is URL-escaped here but signed unescaped.
			string url = string.Format("{0}/friend_list_client?social_id={1}&partner_id={2}&argument={3}&page={4}&page_count={5}&timestamp={6}&sign={7}", 
                impl.httpBase, impl.Me.socialId, impl.partnerID, Uri.EscapeDataString(arguments), 1, 10, timestamp, sign.Substring(3, 24));
            WWW downloader = new WWW(url);
            sWebHandler.StartCoroutine(sWebHandler.LoadFriendsFromWebService(downloader, impl));
		}

		public static string MD5Encode(byte[] inputBytes)
		{
			StringBuilder ret = new StringBuilder();
			try{
				MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
				byte[] hashBytes = md5Provider.ComputeHash(inputBytes);
				for(int i = 0; i < hashBytes.Length; i++)
				{
					// X2 yields two uppercase hex digits per byte, which are lowered at the end;
					// any exception returns an empty string instead.
					ret.Append(hashBytes[i].ToString("X2"));
				}
			}catch{
				return string.Empty;
			}

			return ret.ToString().ToLower();
		}

		private static void InitWebService() {			
			// Created once and kept across scene loads so that running coroutines are not stopped
			// by a scene change.
			if (sWebGo == null) {				
				sWebGo = new GameObject("SocialWebService");
				GameObject.DontDestroyOnLoad (sWebGo);					
				sWebHandler = sWebGo.AddComponent<WebServiceHandler> ();
			}
		}
	}	
}
