/*
 * Keeps the local player's social profile and a cached friend array, and drives login and
 * friend-list loading through a small frame-driven state machine. Callers run Initialize once,
 * then LoginWithOpenId, then call Update every frame. Each state is a bit flag: AttachState queues
 * it, and Update then runs its handler every frame until the handler calls DisattchState. Login
 * reads the file cache and, depending on the result, later lets GetFriends trigger a web fetch
 * whose coroutine reports back through the Notify methods. Friend changes are merged by filling
 * m_FriendsList with the current array plus edits, then snapshotting it with RefreshFriends.
 */
using UnityEngine;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Collections.Generic;
using NSimpleJson;

namespace SocialSDK {
    internal class SocialSDKImpl {

        private  const int TIMESTAMP_GOTFRIENDS_INTERVAL = 60; //没有好友数据时，两次联网获取朋友列表之间的最小间隔

        private delegate void doState();

        /// <summary>
        /// State ids are distinct powers of two so several can be set at once in the mState
        /// bitmask; STATE_TOSDKLOGIN has no handler registered in RegisterStates.
        /// </summary>
        private const int STATE_IDLE = 0;
        private const int STATE_TOSDKLOGIN = 1;
        private const int STATE_TOLOGIN = 2;//登陆
        private const int STATE_TOLOGINFROMWEB = 4;
        private const int STATE_TOGETFRIENDSFROMWEB = 8;
        private const int STATE_FRIENDSTATECHANGED = 16;

        protected UserInfo m_Self = UserInfo.Default;								//本地对象的社交信息
        protected List<UserInfo> m_FriendsList = new List<UserInfo>();				//缓存好友列表
        /// <summary>
        /// The published snapshot that readers get; the shown code replaces it only through
        /// RefreshFriends, while m_FriendsList serves as a working buffer that is empty between
        /// operations.
        /// </summary>
        protected UserInfo[] m_FriendsArray = UserInfo.Empty;						//缓存好友列表
        protected ISocialSDKListener mSdkListener = null;							//sdk监听器
        protected string mHttpBase = String.Empty;							

        /// <summary>
        /// Bitmask of states that are queued or running; AttachState ignores a state whose bit is
        /// already set.
        /// </summary>
        protected int mState = STATE_IDLE;                                          //状态
        protected bool mbCacheDataNeedFresh = false;                                //自己的信息以及缓存中的朋友列表是否需要在联网后刷新
        protected bool mbIsLogined = false;                                         //本地标志，是否成功与服务器登陆
        protected bool mbIsCacheLoadedSuccess = false;                              //是否成功加载过缓存数据

        protected long mGotFriendsTimestamp = 0;

        /// <summary>
        /// Filled by RegisterStates; mActivedStates holds the handlers Update currently runs, and
        /// the two lists below defer additions to the start of Update and removals to its end.
        /// </summary>
        private Dictionary<int, doState> mStateHandlers = new Dictionary<int, doState>();     // Handler表
        private Dictionary<int, doState> mActivedStates = new Dictionary<int, doState>();     // 已开启状态表
        private List<int> mNextActivedState = new List<int>();
        private List<int> mDiactivedState = new List<int>();

        public static SocialSDKImpl Create()
        {
            return new SocialSDKImpl();
        }

        public UserInfo Me
        {
            get { return m_Self; }
            set { m_Self = value; }
        }

        /// <summary>
        /// Exposes the working buffer, not the snapshot: code that appends to it must then call
        /// RefreshFriends.
        /// </summary>
        public List<UserInfo> FriendList
        {
            get { return m_FriendsList; }
        }

        //当前配置类型
        private string Platform { set; get; }

        //社交平台下单信息签名值
        public string signKey { get; private set; }

        //社交平台下单渠道ID
        public string partnerID { get; private set; }

        //HTTP服务地址
        public string httpBase { get { return mHttpBase; } }

        public int FriendsTotal { get; set; }

        /// <summary>
        /// Each pair is a social id with an action: Value 1 adds the friend, any other value
        /// removes it. The list is created by Initialize, so NotifyFriendsChanged needs Initialize
        /// to have run first.
        /// </summary>
        public List<KeyValuePair<int, int>> friendsChangedPendding { get; private set; } //因为是异步操作，需要一个pending着朋友离开加入的队列

        // 刷新好友数据, 此后好友数据只能通过GetFriends取得
        public void RefreshFriends()
        {
            // Snapshotting then clearing keeps the buffer empty, so the next merge, which starts
            // with AddRange(m_FriendsArray), does not duplicate entries.
            m_FriendsArray = m_FriendsList.ToArray();
            this.m_FriendsList.Clear();
        }

        /// <summary>
        /// Must run before Update does anything useful: without RegisterStates the handler table is
        /// empty and attached states never become active.
        /// </summary>
        public virtual void Initialize(string platform, string urlBase, ISocialSDKListener listener)
        {
            this.mHttpBase = urlBase;
            this.mSdkListener = listener;
            Platform = platform;
            FileCache.Initialize(platform);
            friendsChangedPendding = new List<KeyValuePair<int, int>>();
            RegisterStates();
        }

        public virtual int LoginWithOpenId(long socialId, string partnerId, string openId, string token, string nick_name, string picture)
        {
            m_Self.partnerId = partnerId;
            m_Self.socialId = socialId;
            m_Self.openId = openId;
            m_Self.nickName = nick_name;
            m_Self.pictureUrl = picture;
            partnerID = partnerId;
            // The token is stored as a JSON object in extensions; LoadFriendListFromWebServer
            // later reads it back and sends it as access_token.
            JsonObject accountInfo = new JsonObject();
            accountInfo.Add("token", token);
            m_Self.extensions = accountInfo.ToString();
            accountInfo.Clear();
            accountInfo = null;
            // Only queues login; the cache is read on the next Update by DoStateToLogin, and the
            // method always returns 0.
            AttachState(STATE_TOLOGIN);
            return 0;
        }

        //获取社交朋友列表, 最好不要过于频繁调用这个接口，以免流量攻击导致web平台被DOS
        public UserInfo[] GetFriends()
        {
            // Set after a login that changed or missed the cache. The fetch is queued once and the
            // flag reset, while this call still returns the old snapshot.
            if (this.mbCacheDataNeedFresh)
            {
                AttachState(STATE_TOGETFRIENDSFROMWEB);
                this.mbCacheDataNeedFresh = false;
            }

            // An empty snapshot also triggers a fetch, throttled by the interval. With
            // mGotFriendsTimestamp starting at 0, the first call fetches as long as the current
            // timestamp exceeds 60; later calls wait until the gap grows past 60 again. If both
            // branches fire, AttachState drops the duplicate.
            if (m_FriendsArray.Length == 0)
            {
                long timestamp = DateTimeUtil.toUTP(DateTime.Now);
                if (timestamp - mGotFriendsTimestamp > TIMESTAMP_GOTFRIENDS_INTERVAL)
                {
                    AttachState(STATE_TOGETFRIENDSFROMWEB);
                    mGotFriendsTimestamp = timestamp;
                }
            }

            return m_FriendsArray;
        }

        public UserInfo GetFriendInfoBySocialId(int socialId)
        {
            // The player's own id resolves to Me before the friends are searched; an unknown id
            // yields UserInfo.Default, whose socialId 0 makes IsValid false.
            if (this.Me.socialId == socialId)
            {
                return this.Me;
            }

            for (int i = 0; i < m_FriendsArray.Length; i++)
            {
                if (this.m_FriendsArray[i].socialId == socialId)
                {
                    return this.m_FriendsArray[i];
                }
            }
            return UserInfo.Default;
        }

        public virtual void Update() //派生类可重写这个方法来实现发送事件
        {
            // Queued states become active at the start of a frame, so a state attached by a
            // handler first runs on the next Update; ids without a registered handler are skipped
            // here but keep their bit in mState.
            if (mNextActivedState.Count > 0)
            {
                for (int i = 0; i < mNextActivedState.Count; i++)
                {
                    Debug.LogWarningFormat("Hello try to add state: {0}", mNextActivedState[i]);
                    if (mStateHandlers.ContainsKey(mNextActivedState[i]))
                    {
                        mActivedStates[mNextActivedState[i]] = mStateHandlers[mNextActivedState[i]];
                        Debug.LogWarningFormat("Hello active state: {0}", mNextActivedState[i]);
                    }
                }

                mNextActivedState.Clear();
            }

            // Each active handler runs once per frame until it detaches itself; a handler that
            // returns early, such as while not logged in, simply runs again next frame.
            foreach (var state in mActivedStates)
            {
                state.Value();
            }

            // Removals wait until after the loop because removing from a Dictionary while
            // enumerating it throws. DisattchState clears the mState bit at once, so a handler may
            // detach and re-attach the same state in one frame: it is removed here and re-added at
            // the start of the next Update.
            if (mDiactivedState.Count > 0)
            {
                for (int i = 0; i < mDiactivedState.Count; i++)
                {
                    if (mDiactivedState.Contains(mDiactivedState[i]))
                    {
                        mActivedStates.Remove(mDiactivedState[i]);
                    }
                }

                mDiactivedState.Clear();
            }
        }

        //向服务器登陆的回调
        public void NotifyLoginToWebService(int result_code, long socialId)
        {
            // Only code 1 is acted on; the coroutine reports -1 for a network error and -2 for a
            // bad reply, and both leave the state unchanged.
            if (result_code == 1)
            {
                m_Self.socialId = socialId;
                mbCacheDataNeedFresh = true;
                FileCache.SaveToCache(this);
            }
        }

        //向服务器获取朋友列表的回调
        //Status: 1成功，故需要将结果保存，小于1只是代表请求失败是不处理的异类
        public void NotifyLoadFriendsFromWebService(int result_code)
        {
            // With no listener, the result is dropped and nothing is saved to the cache.
            if (this.mSdkListener == null)
            {
                return;
            }

            if (result_code == 1)
            {
                // The coroutine has already merged the new friends and refreshed the snapshot
                // before calling this, so the listener receives the updated array.
                this.mSdkListener.OnFriendListResponed(m_FriendsArray);
                FileCache.SaveToCache(this);
            }
        }

        public void NotifyFriendsChanged(int result_code)
        {
            // A result for entries that Update has already applied and consumed changes nothing.
            if (result_code > 0 && friendsChangedPendding.Count > 0)
            {
                // Code 1 applies only the oldest pending change; any other positive code, such as
                // 2 for an unsuccessful reply, discards it without applying it. Negative codes
                // keep it queued.
                if (result_code == 1)
                {
                    KeyValuePair<int, int> friendInfo = friendsChangedPendding[0];
                    if (friendInfo.Value == 1)
                    {
                        UserInfo user = new UserInfo(friendInfo.Key);
                        // Rebuilds the buffer from the snapshot plus the new friend; adding does
                        // not check whether the id is already present.
                        m_FriendsList.AddRange(m_FriendsArray);
                        m_FriendsList.Add(user);
                        RefreshFriends();
                    }
                    else
                    {
                        m_FriendsList.AddRange(m_FriendsArray);
                        // Only the first entry with this id is removed; an id that is not in the
                        // list leaves it unchanged.
                        for (int i = 0; i < m_FriendsList.Count; ++i)
                        {
                            if (m_FriendsList[i].socialId == friendInfo.Key)
                            {
                                m_FriendsList.RemoveAt(i);
                                break;
                            }
                        }
                        RefreshFriends();
                    }
                }

                friendsChangedPendding.RemoveAt(0);
            }

            // Anything still pending re-queues the friends-changed state, whose handler applies
            // all remaining entries at once.
            if (friendsChangedPendding.Count > 0)
            {
                AttachState(STATE_FRIENDSTATECHANGED);
            }
        }

        protected void RegisterStates()
        {
            mStateHandlers[STATE_TOLOGIN] = DoStateToLogin;
            mStateHandlers[STATE_TOLOGINFROMWEB] = DoStateLoginFromWeb;
            mStateHandlers[STATE_TOGETFRIENDSFROMWEB] = DoStateGetFriendsFromWebServer;
            mStateHandlers[STATE_FRIENDSTATECHANGED] = DoStateFriendsChanged;
        }

        protected bool HasState(int state)
        {
            return (mState & state) != 0;
        }

        protected void AttachState(int state)
        {
            if (HasState(state))
            {
                return;
            }
            this.mState = mState | state;

            mNextActivedState.Add(state);
            Debug.LogWarningFormat("Hello add state: {0}", state);
        }

        protected void DisattchState(int state)
        {
            mState = mState & (~state);
            mDiactivedState.Add(state);
        }
        
        protected void DoStateToLogin()
        {
            // Whatever LoadCache returns, the player is marked logged in and the login state
            // detaches itself, so this handler runs once per LoginWithOpenId.
            int loadRet = FileCache.LoadCache(this);
            this.mbIsLogined = true;
            // Reset before the branches so that only result 1 suppresses the web request in
            // DoStateGetFriendsFromWebServer.
            this.mbIsCacheLoadedSuccess = false;
            if (loadRet == 1)   //检查到本地账号未改变，将缓存信息反序列化，准备上线
            {
                DisattchState(STATE_TOLOGIN);
                mbIsCacheLoadedSuccess = true;
            }
            else if (loadRet == 2)  //检查到本地账号修改，但缓存中已读取到本地账号信息，需要重新联网获取
            {
                DisattchState(STATE_TOLOGIN);
                mbCacheDataNeedFresh = true;
            }
            else  //未读取到缓存，需要强制联网
            {
                DisattchState(STATE_TOLOGIN);
                // Detaching and attaching in one handler works because the new state is only
                // queued; it becomes active next frame.
                AttachState(STATE_TOLOGINFROMWEB);
                mbCacheDataNeedFresh = true;
            }
        }

        protected void DoStateLoginFromWeb() { // 暂时不需要与服务器连接
            DisattchState(STATE_TOLOGINFROMWEB);
        }

        protected void DoStateGetFriendsFromWebServer()
        {
            // Stays active and retries each frame until DoStateToLogin has run, so a fetch queued
            // before login completes is not lost.
            if(!mbIsLogined)
            {
                return;
            }

            DisattchState(STATE_TOGETFRIENDSFROMWEB);
            Debug.LogWarningFormat("Hello DoStateGetFriendsFromWebServer");
            // When the cache loaded cleanly, the state detaches without a request and the cached
            // snapshot stays as it is.
            if (!mbIsCacheLoadedSuccess)
            {
                Debug.LogWarning("Hello WebServiceUtil.LoadFriendListFromWebServer");
                WebServiceUtil.LoadFriendListFromWebServer(this);
            }
        }

        /// <summary>
        /// Applies all queued changes in order onto a copy of the current array, then publishes it
        /// and empties the queue.
        /// </summary>
        protected void DoStateFriendsChanged()
        {
            if (!mbIsLogined)
            {
                return;
            }

            DisattchState(STATE_FRIENDSTATECHANGED);
            // Worked example: snapshot [A,B] with pending (C,1),(A,0) becomes buffer [A,B,C], then
            // [B,C], which RefreshFriends publishes.
            m_FriendsList.AddRange(m_FriendsArray);
            for (int i = 0; i < friendsChangedPendding.Count; i++)
            {
                KeyValuePair<int, int> friendInfo = friendsChangedPendding[i];
                if (friendInfo.Value == 1)
                {
                    UserInfo user = new UserInfo(friendInfo.Key);
                    m_FriendsList.Add(user);
                }
                else
                {
                    for (int j = 0; j < m_FriendsList.Count; ++j)
                    {
                        if (m_FriendsList[j].socialId == friendInfo.Key)
                        {
                            m_FriendsList.RemoveAt(j);
                            break;
                        }
                    }
                }
            }
            // Clearing before RefreshFriends leaves nothing for NotifyFriendsChanged to apply or
            // re-queue.
            friendsChangedPendding.Clear();
            RefreshFriends();
        }
    }
}
