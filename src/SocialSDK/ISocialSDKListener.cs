/*
 * Receives the friend array once a web friend-list load succeeds.
 */
namespace SocialSDK {

    public interface ISocialSDKListener {

        void OnFriendListResponed(UserInfo[] friends);
    }
}
