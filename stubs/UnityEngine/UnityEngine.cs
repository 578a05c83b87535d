// A plain stand-in for the Unity engine, the host the SDK runs in: only the members the SDK calls.
// Coroutines run through at once, and WWW makes a real, blocking HTTP GET.
using System;
using System.Collections;
using System.IO;
using System.Net.Http;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message) { Console.Error.WriteLine(message); }

        public static void LogWarningFormat(string format, params object[] args) { Console.Error.WriteLine(format, args); }

        public static void LogErrorFormat(string format, params object[] args) { Console.Error.WriteLine(format, args); }
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
        }
    }

    public class GameObject
    {
        public GameObject(string name) { }

        // There are no scenes to load here, so there is nothing to keep the object through.
        public static void DontDestroyOnLoad(GameObject target) { }

        public T AddComponent<T>() where T : MonoBehaviour, new() { return new T(); }
    }

    public class WWW : IDisposable
    {
        private static readonly HttpClient s_Client = new HttpClient();

        public string text { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public WWW(string url)
        {
            try
            {
                using (HttpResponseMessage response = s_Client.GetAsync(url).GetAwaiter().GetResult())
                {
                    text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            isDone = true;
        }

        public void Dispose() { }
    }
}
