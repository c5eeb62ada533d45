// Stand-in for the Unity engine's UnityEngine.TextCoreModule.dll: the font engine calls that
// MMJP.Hooks.BuildJp makes. It reads no font and draws nothing; glyph indexes are the code
// points, and packing only hands out cells of the atlas.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.TextCore
{
	public struct FaceInfo
	{
		public int pointSize;
	}

	public class Glyph
	{
		public uint index { get; set; }
	}

	public struct GlyphRect
	{
		public int x, y, width, height;

		public GlyphRect(int x, int y, int width, int height)
		{
			this.x = x; this.y = y; this.width = width; this.height = height;
		}
	}
}

namespace UnityEngine.TextCore.LowLevel
{
	public enum FontEngineError { Success = 0, Invalid_File_Path = 1 }

	public enum GlyphPackingMode { BestShortSideFit }

	public enum GlyphRenderMode { SDFAA }

	public static class FontEngine
	{
		static int size;

		public static FontEngineError InitializeFontEngine() { return FontEngineError.Success; }

		public static FontEngineError LoadFontFace(string filePath, int pointSize)
		{
			if (!File.Exists(filePath)) return FontEngineError.Invalid_File_Path;
			size = pointSize;
			return FontEngineError.Success;
		}

		public static FaceInfo GetFaceInfo() { return new FaceInfo { pointSize = size }; }

		public static bool TryGetGlyphIndex(uint unicode, out uint glyphIndex)
		{
			glyphIndex = unicode;
			return unicode != 0;
		}

		// Each glyph takes a square cell of the point size plus padding on both sides, in rows
		// inside the first free rectangle.
		static bool TryAddGlyphsToTexture(List<uint> glyphIndexes, int padding, GlyphPackingMode packingMode,
			List<GlyphRect> freeGlyphRects, List<GlyphRect> usedGlyphRects, GlyphRenderMode renderMode,
			Texture2D texture, out Glyph[] glyphs)
		{
			GlyphRect free = freeGlyphRects[0];
			int cell = size + padding * 2, cols = free.width / cell, fit = cols * (free.height / cell);
			List<Glyph> placed = new List<Glyph>();
			for (int i = 0; i < glyphIndexes.Count && i < fit; i++)
			{
				usedGlyphRects.Add(new GlyphRect(free.x + i % cols * cell, free.y + i / cols * cell, cell, cell));
				placed.Add(new Glyph { index = glyphIndexes[i] });
			}
			glyphs = placed.ToArray();
			return placed.Count == glyphIndexes.Count;
		}
	}
}
