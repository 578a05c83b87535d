using UnityEngine;
using System;

namespace SocialSDK {
    public struct UserInfo {

        /// <summary>
        /// Shared instances; Empty has length zero, so callers can test Length without a null
        /// check.
        /// </summary>
        private static UserInfo[] s_Empty = new UserInfo[0];
        private static UserInfo s_Default = new UserInfo(0);

        /// <summary>
        /// A socialId of 0 marks an unset user, as in Default.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return socialId != 0;
            }
        }

        public int uid;
        public long socialId;
        public string openId;
        public string partnerId;	// partner id
        public string nickName;		// nick name
        public string pictureUrl;	// full resource url address
        public string extensions;

        /// <summary>
        /// Sets strings to empty rather than null, as default(UserInfo) leaves them, so Length checks
        /// on them do not throw.
        /// </summary>
        public UserInfo(long socialId){
			uid = 0; this.socialId = socialId;
			nickName = pictureUrl = extensions= partnerId = openId = String.Empty;
		}
        
        public static UserInfo[] Empty
        {
            get { return s_Empty; }
        }

        public static UserInfo Default
        {
            get { return s_Default; }
        }
    }
}
