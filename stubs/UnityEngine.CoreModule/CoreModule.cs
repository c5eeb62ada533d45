// Stand-in for the Unity engine's UnityEngine.CoreModule.dll: only the members that MMJP.Hooks
// and the stand-in game call, so that they run outside the engine. It renders nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
	}

	public class Object
	{
		static int next;
		readonly int id = ++next;

		public string name { get; set; }

		public int GetInstanceID() { return id; }

		/// <summary>
		/// This stub ignores the object, unlike Unity, which keeps it alive across scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
	}

	public enum TextureFormat { Alpha8 = 1 }

	public struct Color32
	{
		public byte r, g, b, a;
	}

	public class Texture2D : Object
	{
		/// <summary>
		/// This texture stores no pixels, unlike Unity's.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

		public void SetPixels32(Color32[] colors) { }

		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
	}

	public class Material : Object
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public Material(Material source)
		{
			if (source != null) values = new Dictionary<string, object>(source.values);
		}

		public void SetTexture(string name, Texture2D value) { values[name] = value; }

		public void SetFloat(string name, float value) { values[name] = value; }
	}
}
