// stubs/UnityEngine: a plain stand-in of the Unity engine, not the engine. It holds only the types and
// members that src/main.cs uses, plus the few hooks the host (player/) needs to drive them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        /// <summary>
        /// Destroy marks the object at once, so its bool test turns false in the same frame; Unity
        /// destroys it only after the current update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (obj is not null) obj.destroyed = true; }
        public static implicit operator bool(Object exists) => exists is { destroyed: false };
    }

    public class MonoBehaviour : Object
    {
        readonly List<IEnumerator> coroutines = new();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }

        // host: once a frame, resumes each kept coroutine whose AsyncOperation is done
        public void ResumeCoroutines()
        {
            foreach (var c in coroutines.ToArray())
                if (!(c.Current is AsyncOperation op && !op.isDone) && !c.MoveNext()) coroutines.Remove(c);
        }
    }

    public class AsyncOperation
    {
        internal Task task;
        public bool isDone => task.IsCompleted;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Transform
    {
        public Vector3 eulerAngles;
        /// <summary>
        /// Each angle is kept with %, so a negative turn gives a negative angle, unlike Unity,
        /// whose eulerAngles stay between 0 and 360.
        /// </summary>
        public void Rotate(float x, float y, float z) =>
            eulerAngles = new((eulerAngles.x + x) % 360, (eulerAngles.y + y) % 360, (eulerAngles.z + z) % 360);
    }

    public class GameObject
    {
        public bool activeSelf = true;
        public Transform transform = new();
        public void SetActive(bool value) => activeSelf = value;
    }

    public class RectTransform
    {
        public Vector2 offsetMin, offsetMax;
    }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>
        /// Only the image's size is kept and no pixels are stored, unlike Unity, which loads the
        /// pixels into the texture.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                (width, height) = (image.Width, image.Height);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public enum KeyCode { Return, PageUp, PageDown, UpArrow, DownArrow, LeftArrow, RightArrow, JoystickButton0 }

    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new(); // host: the keys down in this frame
        /// <summary>
        /// GetKey reads the same one-frame set as GetKeyDown, so a held key is not seen; in Unity
        /// GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => keysDown.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Time
    {
        public static float deltaTime; // host: set each frame
    }

    public static class Mathf
    {
        public static float Ceil(float f) => MathF.Ceiling(f);
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int sleepTimeout;
    }

    public static class Application
    {
        public static string version = "1.0";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
    }

    public static class PlayerPrefs
    {
        const string file = "playerprefs.json"; // in the working directory
        static Dictionary<string, object> prefs = new();

        // host: at start, reads back what the last Save wrote
        public static void Load()
        {
            prefs = new();
            if (!File.Exists(file)) return;
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
                prefs[key] = value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
        }

        public static int GetInt(string key, int defaultValue) => prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue) => prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => prefs[key] = value;
        public static void SetString(string key, string value) => prefs[key] = value;
        public static void Save() => File.WriteAllText(file, JsonSerializer.Serialize(prefs));
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text = "";
    }

    public class Image
    {
        public Color32 color;
    }

    public class RawImage
    {
        public Texture2D texture;
        public bool enabled = true;
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text = "";
        public UnityEngine.Color32 color;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data;
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new();
        string uri;
        public Result result;
        public DownloadHandler downloadHandler = new();

        public static UnityWebRequest Get(string uri) => new() { uri = uri };

        public AsyncOperation SendWebRequest() => new() { task = Task.Run(async () =>
        {
            try
            {
                using var answer = await client.GetAsync(uri);
                downloadHandler.data = await answer.Content.ReadAsByteArrayAsync();
                result = answer.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception) { result = Result.ConnectionError; }
        }) };

        public void Dispose() { }
    }
}
