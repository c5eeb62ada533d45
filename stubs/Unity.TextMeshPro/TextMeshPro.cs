// Stand-in for the game's Unity.TextMeshPro.dll: the text and font asset members that
// MMJP.Hooks, Patcher.exe and the stand-in game use. It lays out and renders nothing.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
	public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

	public class TMP_Character
	{
		public uint unicode;
		public Glyph glyph;

		public TMP_Character(uint unicode, Glyph glyph)
		{
			this.unicode = unicode;
			this.glyph = glyph;
		}
	}

	public class TMP_FontAsset : ScriptableObject
	{
		// The m_ fields are set by name, through reflection.
#pragma warning disable 169
		string m_Version;
		FaceInfo m_FaceInfo;
		AtlasPopulationMode m_AtlasPopulationMode;
		int m_AtlasWidth;
		int m_AtlasHeight;
		int m_AtlasPadding;
		GlyphRenderMode m_AtlasRenderMode;
		Texture2D[] m_AtlasTextures;
		Texture2D m_AtlasTexture;
#pragma warning restore 169
		public Texture2D atlas;
		List<Glyph> m_GlyphTable = new List<Glyph>();
		List<TMP_Character> m_CharacterTable = new List<TMP_Character>();
		Dictionary<uint, TMP_Character> lookup = new Dictionary<uint, TMP_Character>();

		public Material material;
		public List<TMP_FontAsset> fallbackFontAssetTable;

		public List<Glyph> glyphTable { get { return m_GlyphTable; } }

		public List<TMP_Character> characterTable { get { return m_CharacterTable; } }

		public void ReadFontAssetDefinition()
		{
			lookup = new Dictionary<uint, TMP_Character>();
			foreach (TMP_Character c in m_CharacterTable) lookup[c.unicode] = c;
		}

		public bool HasCharacter(char character) { return lookup.ContainsKey(character); }
	}

	public class TMP_Text
	{
		string m_text;

		public TMP_FontAsset font;

		public string text
		{
			get { return m_text; }
			// Setting text only stores the string in this stub, unlike TextMeshPro, which also
			// marks the text for layout.
			set { m_text = value; }
		}
	}

	public class TextMeshProUGUI : TMP_Text
	{
		/// <summary>
		/// OnEnable does nothing in this stub, unlike TextMeshPro, where it prepares the component
		/// for rendering.
		/// </summary>
		protected void OnEnable() { }
	}
}
