using UnityEngine;
using System;
using System.IO;
using System.Xml.Serialization;

namespace SocialSDK {
    /// <summary>
    /// One cache file per platform, holding the player first and the friends after it.
    /// </summary>
    internal static class FileCache {

        private static XmlSerializer sSerializer = new XmlSerializer(typeof(UserInfo[]));
        private static string sCachePath = String.Empty;

        public static void Initialize(string platform)
        {
            sCachePath = Path.Combine(Application.persistentDataPath, "SocialSDK_" + platform + ".xml");
        }

        public static void SaveToCache(SocialSDKImpl impl)
        {
            UserInfo[] friends = impl.GetFriends();
            UserInfo[] cache = new UserInfo[friends.Length + 1];
            cache[0] = impl.Me;
            friends.CopyTo(cache, 1);
            using (FileStream stream = File.Create(sCachePath))
            {
                sSerializer.Serialize(stream, cache);
            }
        }

        /// <summary>
        /// 0: no cache; 2: the cached player is another account; 1: the same account, and the cached
        /// friends become the friend array.
        /// </summary>
        public static int LoadCache(SocialSDKImpl impl)
        {
            if (!File.Exists(sCachePath))
            {
                return 0;
            }

            UserInfo[] cache;
            using (FileStream stream = File.OpenRead(sCachePath))
            {
                cache = (UserInfo[])sSerializer.Deserialize(stream);
            }
            UserInfo me = impl.Me;
            if (cache[0].socialId != me.socialId || cache[0].partnerId != me.partnerId || cache[0].openId != me.openId)
            {
                return 2;
            }

            impl.FriendList.AddRange(new ArraySegment<UserInfo>(cache, 1, cache.Length - 1));
            impl.RefreshFriends();
            return 1;
        }
    }
}
