// Plays the game's part: creates the SDK, logs in, runs a few frames, applies friend changes and
// looks users up.
// Usage: Example <urlBase> <platform> <socialId> <partnerId> <openId> <token> <nickName> <pictureUrl>
//                [socialId to look up ...] [+socialId to add | -socialId to remove ...]
using System;
using System.Collections.Generic;
using SocialSDK;

class Example : ISocialSDKListener
{
    public void OnFriendListResponed(UserInfo[] friends)
    {
        Console.WriteLine("OnFriendListResponed: {0} friends", friends.Length);
        foreach (UserInfo friend in friends)
        {
            Print(friend);
        }
    }

    static void Print(UserInfo user)
    {
        Console.WriteLine("  {0} {1} {2} {3} valid={4}", user.socialId, user.nickName, user.openId, user.pictureUrl, user.IsValid);
    }

    static void Main(string[] args)
    {
        SocialSDKImpl sdk = SocialSDKImpl.Create();
        sdk.Initialize(args[1], args[0], new Example());
        sdk.LoginWithOpenId(long.Parse(args[2]), args[3], args[4], args[5], args[6], args[7]);
        for (int frame = 0; frame < 3; frame++)
        {
            sdk.Update();
            sdk.GetFriends();
        }

        for (int i = 8; i < args.Length; i++)
        {
            if (args[i].StartsWith("+") || args[i].StartsWith("-"))
            {
                sdk.friendsChangedPendding.Add(new KeyValuePair<int, int>(Math.Abs(int.Parse(args[i])), args[i][0] == '+' ? 1 : 0));
                sdk.NotifyFriendsChanged(1);
            }
        }

        Console.WriteLine("Friends:");
        foreach (UserInfo friend in sdk.GetFriends())
        {
            Print(friend);
        }
        for (int i = 8; i < args.Length; i++)
        {
            if (char.IsDigit(args[i][0]))
            {
                Console.WriteLine("Look up {0}:", args[i]);
                Print(sdk.GetFriendInfoBySocialId(int.Parse(args[i])));
            }
        }
    }
}
