using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NSimpleJson;
using SocialSDK;
using UnityEngine;
using Xunit;

// Drives SocialSDKImpl as a game does, against the friend-list stand-in started in-process on the
// shipped friends.json; each test has a platform, and so a cache file, of its own.
public class SocialSDKTests : ISocialSDKListener, IDisposable
{
    /// <summary>
    /// One entry per listener call, in call order; tests count entries to tell whether a fetch
    /// reached the listener.
    /// </summary>
    private readonly List<UserInfo[]> responses = new List<UserInfo[]>();
    /// <summary>
    /// A new platform name per test keeps cache files apart, since the cache path is built from the
    /// platform.
    /// </summary>
    private readonly string platform = "test-" + Guid.NewGuid().ToString("N");
    private readonly HttpListener server;
    private readonly string url;

    public SocialSDKTests()
    {
        int port = FreePort();
        server = FriendServer.FriendServer.Start(port, Path.Combine(AppContext.BaseDirectory, "friends.json"));
        url = "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        server.Stop();
        // Same path FileCache.Initialize builds.
        File.Delete(Path.Combine(Application.persistentDataPath, "SocialSDK_" + platform + ".xml"));
    }

    void ISocialSDKListener.OnFriendListResponed(UserInfo[] friends)
    {
        responses.Add(friends);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the probe stops so the server can bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static long[] Ids(UserInfo[] users)
    {
        return users.Select(u => u.socialId).ToArray();
    }

    // Logs in and runs the frame that reads the cache.
    private SocialSDKImpl Login(long socialId, string urlBase = null)
    {
        SocialSDKImpl sdk = SocialSDKImpl.Create();
        sdk.Initialize(platform, urlBase ?? url, this);
        sdk.LoginWithOpenId(socialId, "demo", "open-" + socialId, "tok", "Me", "pic");
        sdk.Update();
        return sdk;
    }

    [Fact]
    public void LoginLoadsCachedFriendsOfTheSameAccountOnly()
    {
        SocialSDKImpl first = Login(1001);
        // The first session fetches once so a cache for account 1001 exists; its callback is
        // cleared so later counts start at zero.
        first.GetFriends();
        first.Update();
        responses.Clear();

        SocialSDKImpl same = Login(1001);
        // Same account: the cached friends are present right after login's frame, and the
        // following Update brings no callback.
        Assert.Equal(new long[] { 1002, 1003, 1004 }, Ids(same.GetFriends()));
        same.Update();
        Assert.Empty(responses);

        // A different social id makes LoadCache see another account, so the list starts empty and
        // a fresh fetch follows.
        SocialSDKImpl other = Login(1002);
        Assert.Empty(other.GetFriends());
        other.Update();
        Assert.Equal(new long[] { 1001 }, Ids(Assert.Single(responses)));

        // After NotifyLoginToWebService with 1001, the next callback holds 1001 followed by its
        // three friends.
        other.NotifyLoginToWebService(1, 1001);
        other.Update();
        Assert.Equal(new long[] { 1001, 1002, 1003, 1004 }, Ids(responses[1]));
    }

    [Fact]
    public void FetchedFriendsReachTheListener()
    {
        SocialSDKImpl sdk = Login(1001);
        Assert.Empty(sdk.GetFriends());
        sdk.Update();
        Assert.Equal(new long[] { 1002, 1003, 1004 }, Ids(Assert.Single(responses)));
        Assert.Equal("Alice", sdk.GetFriends()[0].nickName);
    }

    [Theory]
    [InlineData(true)]  // unknown social id: return_code 0
    [InlineData(false)] // nothing listens at the url
    public void FailedFetchCallsNoListener(bool serverUp)
    {
        // Nothing listens on a port from FreePort once its probe stops, so the request cannot
        // connect.
        SocialSDKImpl sdk = serverUp ? Login(9999) : Login(1001, "http://127.0.0.1:" + FreePort());
        sdk.GetFriends();
        sdk.Update();
        Assert.Empty(responses);
        Assert.Empty(sdk.GetFriends());
    }

    [Fact]
    public void EmptyFriendListIsRefetchedAtMostOncePerMinute()
    {
        SocialSDKImpl sdk = Login(1005);
        sdk.GetFriends();
        sdk.Update();
        sdk.GetFriends();
        sdk.Update();
        // The second GetFriends within a minute brings no new fetch, so exactly one callback
        // arrives, and it is empty.
        Assert.Empty(Assert.Single(responses));
    }

    [Fact]
    public void LooksUpThePlayerAFriendOrNoOne()
    {
        SocialSDKImpl sdk = Login(1001);
        sdk.GetFriends();
        sdk.Update();
        Assert.Equal("Me", sdk.GetFriendInfoBySocialId(1001).nickName);
        Assert.Equal("Bob", sdk.GetFriendInfoBySocialId(1003).nickName);
        // An unknown id gives a UserInfo whose IsValid is false rather than null.
        Assert.False(sdk.GetFriendInfoBySocialId(4242).IsValid);
    }

    [Fact]
    public void QueuedFriendChangesAreAppliedByResultOrUpdate()
    {
        SocialSDKImpl sdk = Login(9999);
        sdk.friendsChangedPendding.Add(new KeyValuePair<int, int>(2001, 1));
        sdk.friendsChangedPendding.Add(new KeyValuePair<int, int>(2002, 1));
        sdk.friendsChangedPendding.Add(new KeyValuePair<int, int>(2003, 1));
        // Queue: add 2001, add 2002, add 2003, remove 2001. Result 1 leaves only [2001]; result 2
        // and an Update leave [2003], with 2002 never added.
        sdk.friendsChangedPendding.Add(new KeyValuePair<int, int>(2001, 0));
        sdk.NotifyFriendsChanged(1);
        Assert.Equal(new long[] { 2001 }, Ids(sdk.GetFriends()));
        sdk.NotifyFriendsChanged(2);
        sdk.Update();
        Assert.Equal(new long[] { 2003 }, Ids(sdk.GetFriends()));
        sdk.NotifyFriendsChanged(1); // a late confirmation: Update has already applied the queue
        Assert.Equal(new long[] { 2003 }, Ids(sdk.GetFriends()));
    }
}

/// <summary>
/// Checks the value types SimpleJson produces and that JsonObject.ToString output with an escaped
/// quote parses back unchanged.
/// </summary>
public class SimpleJsonTests
{
    [Fact]
    public void ReadsWholeNumbersAsLongArraysAndObjectsWrittenByToString()
    {
        JsonObject json = (JsonObject)SimpleJson.DeserializeObject("{\"n\":1,\"x\":1.5,\"ok\":true,\"none\":null,\"data\":[[\"7\",8]]}");
        Assert.Equal(1L, json["n"]);
        Assert.Equal(1.5, json["x"]);
        Assert.Equal(true, json["ok"]);
        Assert.Null(json["none"]);
        JsonArray row = (JsonArray)((JsonArray)json["data"])[0];
        // The numeric 8 must come back as 8L; a boxed int 8 would not be equal.
        Assert.Equal(new object[] { "7", 8L }, row);

        JsonObject written = new JsonObject();
        written.Add("token", "a\"b");
        Assert.Equal("a\"b", ((JsonObject)SimpleJson.DeserializeObject(written.ToString()))["token"]);
    }
}
