/*
 * Translates game text into Japanese from tab-separated tables and adds a Japanese fallback font
 * to TextMeshPro fonts so the result can be drawn. Each entry point passes text through Tr. On
 * first use, Tr calls Init, which loads an exact table and a fragment table from a sibling MMJP
 * folder. Tr then tries whole-string matches and, failing those, fragment replacement. The text
 * route also attaches a font asset built once from a bundled font file. Exceptions are caught and
 * logged once per route, and the original text is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;

namespace MMJP
{
    /// <summary>
    /// Translation hooks called from the game.
    /// Entry call points: OnSay (dialogue), OnWriter (typewriter), OnTmp (other text).
    /// </summary>
    public static class Hooks
    {
        /// <summary>
        /// Set before loading so Init runs only once, even if loading throws; broken then records
        /// that failure and makes Tr return its input unchanged.
        /// </summary>
        static bool inited;
        static bool broken;
        static string dir;
        static bool dump;
        /// <summary>
        /// Keys are plain English or English prefixed with "[group]"; a later line with the same
        /// key in ja.tsv overwrites an earlier one.
        /// </summary>
        static readonly Dictionary<string, string> exact = new Dictionary<string, string>();
        /// <summary>
        /// Each entry is a two-element array of source and replacement, kept in file order.
        /// </summary>
        static readonly List<string[]> frag = new List<string[]>();
        /// <summary>
        /// Holds both the route names of failures already reported and the group/text keys already
        /// dumped, so each is logged only once.
        /// </summary>
        static readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>
        /// Cached from the first say object and reused for every later one.
        /// </summary>
        static FieldInfo sayField;
        static FieldInfo wholeWords;

        static void Log(string s)
        {
            // Logging errors are swallowed so a failing log call never breaks a hook.
            try { UnityEngine.Debug.Log("[MMJP] " + s); } catch { }
        }

        /// <summary>
        /// A backslash before n or t becomes a newline or tab, and any other escaped character is
        /// kept as itself. For example, "a\\nb" gives a, newline, b. A lone trailing backslash is
        /// kept.
        /// </summary>
        static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char d = s[++i];
                    if (d == 'n') b.Append('\n');
                    else if (d == 't') b.Append('\t');
                    else b.Append(d);
                }
                else b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Each line is english, a tab, then japanese. Blank lines, lines starting with #, and
        /// lines with no tab or a tab at position 0 are skipped. Everything after the first tab,
        /// further tabs included, is the translation.
        /// </summary>
        static void LoadFile(string path, bool isFrag)
        {
            if (!File.Exists(path)) { Log("not found: " + path); return; }
            using (StreamReader r = new StreamReader(File.OpenRead(path), Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    int tab = line.IndexOf('\t');
                    if (tab <= 0) continue;
                    string en = Unescape(line.Substring(0, tab));
                    string ja = Unescape(line.Substring(tab + 1));
                    if (isFrag) frag.Add(new string[] { en, ja });
                    else exact[en] = ja;
                }
            }
        }

        static void Init()
        {
            if (inited) return;
            inited = true;
            try
            {
                string asm = typeof(Hooks).Assembly.CodeBase;
                if (asm.StartsWith("file:///")) asm = asm.Substring(8);
                asm = asm.Replace("%20", " ").Replace('/', '\\');
                dir = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(asm)), "MMJP");
                // Logging of untranslated strings is turned on just by the presence of a dump.on
                // file.
                dump = File.Exists(Path.Combine(dir, "dump.on"));
                LoadFile(Path.Combine(dir, "ja.tsv"), false);
                LoadFile(Path.Combine(dir, "ja_frag.tsv"), true);
                Log("loaded " + exact.Count + " entries, " + frag.Count + " fragments");
            }
            catch (Exception e) { broken = true; Log("init failed: " + e); }
        }

        /// <summary>
        /// Any character at or above U+3000 counts, so fullwidth forms and other CJK text also
        /// return true.
        /// </summary>
        static bool HasJapanese(string s)
        {
            if (s == null) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] >= '\u3000') return true;
            return false;
        }

        /// <summary>
        /// Returns null when no whole-string form matches; fragments are handled by Tr.
        /// </summary>
        static string Lookup(string s, string group)
        {
            string v;
            // group beats plain so identical strings in different groups can differ
            if (exact.TryGetValue("[" + group + "]" + s, out v)) return v;
            if (exact.TryGetValue(s, out v)) return v;
            // Match without letter case, only for short texts.
            if (s.Length < 24)
            {
                string low = s.ToLowerInvariant();
                if (low != s && exact.TryGetValue(low, out v)) return v;
            }
            // Translate the trimmed core and keep the surrounding line breaks.
            string core = s.Trim();
            // Runs only when trimming removed something.
            if (core.Length > 0 && core.Length != s.Length)
            {
                if (exact.TryGetValue("[" + group + "]" + core, out v)
                    || exact.TryGetValue(core, out v))
                {
                    // Example: "\n  Start \n" gives left 3 and right 8. The prefix "\n  " and
                    // suffix " \n" both reduce to "\n", so the result is newline, translation,
                    // newline.
                    int left = 0;
                    while (left < s.Length && (s[left] == ' ' || s[left] == '\n' || s[left] == '\r')) left++;
                    int right = s.Length;
                    while (right > left && (s[right - 1] == ' ' || s[right - 1] == '\n' || s[right - 1] == '\r')) right--;
                    // Spaces around the core are dropped.
                    string prefix = s.Substring(0, left).Replace(" ", "");
                    string suffix = s.Substring(right).Replace(" ", "");
                    return prefix + v + suffix;
                }
            }
            // Only whole-string matches are made here.
            return null;
        }

        /// <summary>All text routes call this. Returns translation or the original.</summary>
        public static string Tr(string s, string group)
        {
            // Null or empty text returns at once, without triggering Init.
            if (string.IsNullOrEmpty(s)) return s;
            try
            {
                Init();
                if (broken) return s;
                string ja = Lookup(s, group);
                if (ja != null) return ja;
                // Fragments are replaced in order on the running result, so a later fragment can
                // match text produced by an earlier one. Any change counts as a translation.
                if (frag.Count > 0)
                {
                    string r = s;
                    for (int i = 0; i < frag.Count; i++)
                        if (r.IndexOf(frag[i][0]) >= 0) r = r.Replace(frag[i][0], frag[i][1]);
                    if (r != s) return r;
                }
                // Only text that no table changed and that holds no Japanese reaches the dump.
                if (dump && !HasJapanese(s)) Dump(s, group);
            }
            catch (Exception e) { if (logged.Add("tr")) Log("Tr failed: " + e); }
            return s;
        }

        static void Dump(string s, string group)
        {
            // Newlines are written as \n so the logged text reads back through Unescape.
            string k = group + "\t" + s.Replace("\n", "\\n");
            if (!logged.Add(k)) return;
            Log("UNTR " + k);
        }

        /// <summary>Entry point for dialogue. Reassigns the say's storyText before it is used.</summary>
        public static void OnSay(object say)
        {
            try
            {
                if (say == null) return;
                // Walks the hierarchy one declared level at a time, so a private storyText on a
                // base class is still found.
                if (sayField == null)
                {
                    // look for the storyText field up the type hierarchy
                    Type t = say.GetType();
                    while (t != null && sayField == null)
                    {
                        sayField = t.GetField("storyText",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        t = t.BaseType;
                    }
                    if (sayField == null) { Log("storyText not found"); return; }
                }
                string cur = (string)sayField.GetValue(say);
                // The group is the say object's runtime type name, so "[TypeName]" keys in ja.tsv
                // target one kind of say.
                string tr = Tr(cur, say.GetType().Name);
                // Writes back only when the text changed.
                if (tr != cur) sayField.SetValue(say, tr);
            }
            catch (Exception e) { if (logged.Add("say")) Log("OnSay failed: " + e); }
        }

        /// <summary>Entry point for the typewriter. Turns off the writer's whole-word mode.</summary>
        public static void OnWriter(object w)
        {
            try
            {
                if (w == null) return;
                // Without DeclaredOnly, private fields on base classes are not found. While the
                // field stays unfound, the lookup repeats on every call.
                if (wholeWords == null)
                    wholeWords = w.GetType().GetField("writeWholeWords",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (wholeWords != null) wholeWords.SetValue(w, false);
            }
            catch (Exception e) { if (logged.Add("writer")) Log("OnWriter failed: " + e); }
        }

        /// <summary>Entry point for other text. Translates TMP text and adds the Japanese fallback font.</summary>
        public static void OnTmp(object o)
        {
            try
            {
                TMPro.TMP_Text t = o as TMPro.TMP_Text;
                if (t == null) return;
                // The fallback is attached before the text is replaced, so translated text finds
                // its glyphs.
                EnsureFont(t);
                string s = t.text;
                // Every text reaching this route uses the group "UI".
                string r = Tr(s, "UI");
                if (r != s) t.text = r;
            }
            catch (Exception e) { if (logged.Add("tmp")) Log("OnTmp failed: " + e); }
        }

        // ---- Japanese glyph fallback --------------------------------------
        // Theme fonts have no Japanese glyphs, so a separate font asset is
        // built and added as a fallback to each font in use.

        static readonly HashSet<int> done = new HashSet<int>();
        /// <summary>
        /// jpTried stops a failed build from being retried; jp stays null then.
        /// </summary>
        static TMPro.TMP_FontAsset jp;
        static bool jpTried;
        static readonly string[] families = { "Yu Gothic UI", "Meiryo UI", "Meiryo", "MS Gothic" };

        /// <summary>
        /// Writes a field by name, including non-public ones; a missing name is logged and the
        /// field keeps its default.
        /// </summary>
        static void SetField(object o, string name, object v)
        {
            FieldInfo f = o.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) { Log("field not found: " + name); return; }
            f.SetValue(o, v);
        }

        /// <summary>
        /// Builds a static SDF font asset holding the Japanese characters the
        /// translations use plus all hiragana and katakana, with its own
        /// 4096 atlas texture and material.
        ///
        /// Glyph metrics are taken at a 64 point face size.
        /// </summary>
        static TMPro.TMP_FontAsset BuildJp(string fp, TMPro.TMP_FontAsset template)
        {
            // Collects every character at or above U+3000, plus the ellipsis, from all exact and
            // fragment translations. U+3041 to U+30FF, the hiragana and katakana block, is always
            // added.
            HashSet<char> need = new HashSet<char>();
            List<string> vals = new List<string>(exact.Values);
            foreach (string[] f in frag) vals.Add(f[1]);
            foreach (string ja in vals)
            {
                for (int i = 0; i < ja.Length; i++)
                {
                    char c = ja[i];
                    if (c >= '\u3000' || c == '\u2026') need.Add(c);
                }
            }
            for (int i = 0x3041; i <= 0x30ff; i++) need.Add((char)i);

            UnityEngine.TextCore.LowLevel.FontEngine.InitializeFontEngine();
            UnityEngine.TextCore.LowLevel.FontEngineError le =
                UnityEngine.TextCore.LowLevel.FontEngine.LoadFontFace(fp, 64);
            // A face that fails to load ends the build with null.
            if (le != UnityEngine.TextCore.LowLevel.FontEngineError.Success)
            {
                Log("LoadFontFace failed " + le);
                return null;
            }
            UnityEngine.TextCore.FaceInfo fi =
                UnityEngine.TextCore.LowLevel.FontEngine.GetFaceInfo();
            Dictionary<uint, uint> map = new Dictionary<uint, uint>();
            List<uint> toAdd = new List<uint>();
            HashSet<uint> added = new HashSet<uint>();
            // Characters the font lacks are skipped. Several characters can share a glyph, so each
            // glyph index is queued once while map keeps every character.
            foreach (char c in need)
            {
                uint idx;
                if (!UnityEngine.TextCore.LowLevel.FontEngine.TryGetGlyphIndex(c, out idx)) continue;
                map[c] = idx;
                if (added.Add(idx)) toAdd.Add(idx);
            }
            // One square atlas holds all glyphs.
            int width = 4096; int height = 4096;
            // The Alpha8 texture is cleared with a zeroed array. The free list starts as one
            // rectangle covering the whole atlas, and the used list starts empty.
            UnityEngine.Texture2D tex = new UnityEngine.Texture2D(width, height,
                UnityEngine.TextureFormat.Alpha8, false);
            UnityEngine.Color32[] blank = new UnityEngine.Color32[width * height];
            tex.SetPixels32(blank);
            List<UnityEngine.TextCore.GlyphRect> freeRects =
                new List<UnityEngine.TextCore.GlyphRect>();
            freeRects.Add(new UnityEngine.TextCore.GlyphRect(0, 0, width - 1, height - 1));
            List<UnityEngine.TextCore.GlyphRect> used =
                new List<UnityEngine.TextCore.GlyphRect>();
            // TryAddGlyphsToTexture is not public, so it is invoked by reflection;
            // the added glyphs come back in the last argument.
            var add = typeof(UnityEngine.TextCore.LowLevel.FontEngine).GetMethod(
                "TryAddGlyphsToTexture",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (add == null) { Log("TryAddGlyphsToTexture not found"); return null; }
            // Arguments are glyph indices, padding 8, packing mode, free and used rectangles,
            // render mode, target texture, and the output glyph array in slot 7.
            object[] args = {
                toAdd, 8,
                UnityEngine.TextCore.LowLevel.GlyphPackingMode.BestShortSideFit,
                freeRects, used,
                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, tex, null
            };
            // Invoke copies the out argument back into args, so the placed glyphs are read from
            // slot 7.
            bool ok = (bool)add.Invoke(null, args);
            UnityEngine.TextCore.Glyph[] glyphs =
                (UnityEngine.TextCore.Glyph[])args[7];
            tex.Apply(false, false);
            Log("glyphs wanted " + toAdd.Count + " added " +
                (glyphs == null ? -1 : glyphs.Length) + " ok=" + ok);
            // Glyphs that did not fit are missing from the array. Building stops only when none at
            // all were placed.
            if (glyphs == null || glyphs.Length == 0) return null;

            TMPro.TMP_FontAsset a = UnityEngine.ScriptableObject
                .CreateInstance<TMPro.TMP_FontAsset>();
            SetField(a, "m_Version", "1.1.0");
            SetField(a, "m_FaceInfo", fi);
            SetField(a, "m_AtlasPopulationMode",
                TMPro.AtlasPopulationMode.Static);
            SetField(a, "m_AtlasWidth", width);
            SetField(a, "m_AtlasHeight", height);
            // Must match the padding of 8 used when packing.
            SetField(a, "m_AtlasPadding", 8);
            SetField(a, "m_AtlasRenderMode",
                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA);
            SetField(a, "m_AtlasTextures", new UnityEngine.Texture2D[] { tex });
            SetField(a, "m_AtlasTexture", tex);
            SetField(a, "atlas", tex);
            SetField(a, "m_GlyphTable", new List<UnityEngine.TextCore.Glyph>());
            SetField(a, "m_CharacterTable", new List<TMPro.TMP_Character>());
            // Map each character to its glyph by glyph index.
            Dictionary<uint, UnityEngine.TextCore.Glyph> byIdx =
                new Dictionary<uint, UnityEngine.TextCore.Glyph>();
            for (int i = 0; i < glyphs.Length; i++)
            {
                a.glyphTable.Add(glyphs[i]);
                byIdx[glyphs[i].index] = glyphs[i];
            }
            // A character whose glyph was not placed has no entry in byIdx and is left out of the
            // character table.
            foreach (KeyValuePair<uint, uint> m in map)
            {
                UnityEngine.TextCore.Glyph g;
                if (byIdx.TryGetValue(m.Value, out g))
                    a.characterTable.Add(new TMPro.TMP_Character(m.Key, g));
            }

            // The material is copied from the template font so the shader matches. The gradient
            // scale is one more than the atlas padding of 8.
            UnityEngine.Material mat = new UnityEngine.Material(template.material);
            mat.SetTexture("_MainTex", tex);
            mat.SetFloat("_GradientScale", 9f);
            mat.SetFloat("_TextureWidth", width);
            mat.SetFloat("_TextureHeight", height);
            a.material = mat;

            a.name = "JP Static SDF";
            // Builds the asset's lookup tables from the glyph and character tables. The asset,
            // texture and material are kept across scene loads.
            a.ReadFontAssetDefinition();
            UnityEngine.Object.DontDestroyOnLoad(a);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            UnityEngine.Object.DontDestroyOnLoad(mat);
            Log("JP font built: chars " + a.characterTable.Count +
                " hasあ=" + a.HasCharacter('あ'));
            return a;
        }

        /// <summary>
        /// The template is whichever font first reaches EnsureFont. A missing
        /// NotoSansJP-Regular.ttf leaves jp null.
        /// </summary>
        static TMPro.TMP_FontAsset GetJp(TMPro.TMP_FontAsset template)
        {
            if (jp != null || jpTried) return jp;
            jpTried = true;
            Init();
            try
            {
                string fp = Path.Combine(dir, "NotoSansJP-Regular.ttf");
                if (File.Exists(fp)) jp = BuildJp(fp, template);
                if (jp == null) Log("JP font not created");
            }
            catch (Exception e) { Log("font failed: " + e); }
            return jp;
        }

        /// <summary>
        /// Fonts are tracked by instance ID, and an ID is marked done only once a Japanese font
        /// exists. The Japanese asset itself is skipped so it never becomes its own fallback.
        /// </summary>
        static void EnsureFont(TMPro.TMP_Text t)
        {
            TMPro.TMP_FontAsset f = t.font;
            if (f == null) return;
            int id = f.GetInstanceID();
            if (done.Contains(id)) return;
            TMPro.TMP_FontAsset jpf = GetJp(f);
            if (jpf == null || f == jpf) return;
            done.Add(id);
            if (f.fallbackFontAssetTable == null) f.fallbackFontAssetTable =
                new List<TMPro.TMP_FontAsset>();
            // The Contains check keeps the fallback from being listed twice when the table already
            // holds it.
            if (!f.fallbackFontAssetTable.Contains(jpf))
                f.fallbackFontAssetTable.Add(jpf);
            Log("fallback added to " + f.name);
        }
    }
}
