/*
 * End-to-end xUnit tests for Patcher.exe, which checks the game's API, patches its assemblies,
 * ships translation tables and a font, and can restore the originals. Each test instance copies
 * the Managed folder built under stubs/Game into a fresh temp tree. It then runs the patcher and
 * the patched Game.exe under mono and compares the printed lines. Game fixes the order: patch
 * first, then overwrite or delete the tables the patch shipped, then run the game. Dispose removes
 * the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Each test works on its own copy of the stand-in game's data folder and runs the built programs
// under mono, as a user does.
public class Tests : IDisposable
{
	/// <summary>
	/// Four levels up from the test binary folder (tests/bin/Debug/net48/) is the repository root,
	/// so every path here assumes that build layout.
	/// </summary>
	static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
	static readonly string PatcherExe = Path.Combine(Root, "Patcher/bin/Debug/net48/Patcher.exe");
	/// <summary>
	/// xUnit makes one instance per test, and the 32-hex-digit Guid gives each its own folder, so
	/// tests never share files.
	/// </summary>
	readonly string tmp = Path.Combine(Path.GetTempPath(), "mmjp-" + Guid.NewGuid().ToString("N"));
	readonly string data, managed, mmjp;

	public Tests()
	{
		data = Path.Combine(tmp, "Game_Data");
		managed = Path.Combine(data, "Managed");
		// Not created here: patch creates it, and tests that need it earlier create it themselves.
		mmjp = Path.Combine(data, "MMJP");
		Copy(Path.Combine(Root, "stubs/Game/bin/Game_Data/Managed"), managed);
	}

	public void Dispose() { Directory.Delete(tmp, true); }

	static void Copy(string from, string to)
	{
		Directory.CreateDirectory(to);
		// Copies top-level files only, and File.Copy without overwrite throws if a target already
		// exists.
		foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
	}

	/// <summary>
	/// Dropping trailing newlines avoids an empty last element: "a\nb\n" gives ["a","b"].
	/// </summary>
	static string[] Lines(string o) { return o.TrimEnd('\n').Split('\n'); }

	// Runs a program under mono from "/", as the start command does, and returns its exit code.
	static int Run(string exe, out string output, params string[] args)
	{
		// Each argument is quoted with inner quotes escaped, so a text with spaces or a newline,
		// such as "Hi\nthere", reaches the program as one argument.
		var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) {
			// Running from "/" means the programs can find their files only through the paths they
			// are given.
			WorkingDirectory = "/", UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
		};
		psi.EnvironmentVariables["MONO_IOMAP"] = "all";
		// The UTF-8 locale makes mono's console write UTF-8, matching StandardOutputEncoding, so
		// Japanese output compares correctly.
		psi.EnvironmentVariables["LANG"] = "C.UTF-8";
		using (var p = Process.Start(psi)) {
			// Output is read to the end before waiting, because a child blocked on a full pipe
			// would never exit.
			output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return p.ExitCode;
		}
	}

	// Patches the game, writes the tables (null leaves a table out) and runs the game with the texts.
	string Game(string ja, string frag, params string[] texts)
	{
		string o;
		Assert.Equal(0, Run(PatcherExe, out o, "patch", data));
		Table("ja.tsv", ja);
		Table("ja_frag.tsv", frag);
		// The game's exit code is not checked; only its output matters.
		Run(Path.Combine(managed, "Game.exe"), out o, texts);
		return o;
	}

	void Table(string name, string text)
	{
		string path = Path.Combine(mmjp, name);
		// Deleting a missing file does not throw, so null works whether or not patch shipped the
		// table.
		if (text == null) File.Delete(path); else File.WriteAllText(path, text);
	}

	[Fact]
	public void PatchHooksTheGameOnceAndShipsTheTables()
	{
		string o;
		Assert.Equal(0, Run(PatcherExe, out o, "patch", data));
		Assert.Equal(new[] { "API check: OK", "Assembly-CSharp: 11 methods patched", "Unity.TextMeshPro: 2 methods patched", "done" }, Lines(o));
		Assert.True(File.Exists(Path.Combine(managed, "MMJP.dll")));
		foreach (string f in new[] { "ja.tsv", "ja_frag.tsv", "NotoSansJP-Regular.ttf" })
			Assert.True(File.Exists(Path.Combine(mmjp, f)), f);
		// The table maps one→two and two→three, yet the result is two, so full-text lookup is not
		// chained.
		Assert.Contains("Say: two\n", Game("one\ttwo\ntwo\tthree", null, "one"));
	}

	[Fact]
	public void RestorePutsTheOriginalsBack()
	{
		string[] files = { "Assembly-CSharp.dll", "Unity.TextMeshPro.dll" };
		var before = files.Select(f => File.ReadAllBytes(Path.Combine(managed, f))).ToList();
		string o;
		Run(PatcherExe, out o, "patch", data);
		Assert.Equal(0, Run(PatcherExe, out o, "restore", data));
		Assert.Equal(before, files.Select(f => File.ReadAllBytes(Path.Combine(managed, f))));
		Assert.Empty(Directory.GetFiles(managed, "*.mmjp-orig"));
		Assert.False(File.Exists(Path.Combine(managed, "MMJP.dll")));
		Assert.False(Directory.Exists(mmjp));
	}

	[Fact]
	public void SayKindsAreTranslatedWithTheirOwnKeysFirst()
	{
		// SheSays uses its own key, and IThink, which has none, falls back to the plain key.
		string o = Game("Hello\tやあ\n[SheSays]Hello\tあら", null, "Hello");
		Assert.Contains("Say: やあ\n", o);
		Assert.Contains("SheSays: あら\n", o);
		Assert.Contains("IThink: やあ\n", o);
	}

	[Fact]
	public void OtherRoutesAreTranslatedWithTheirGroupKeys()
	{
		// Menu routes use [Menu], the name route uses [UI] and the five receive/note routes share
		// [Drop]. Say ignores group keys, so Pick stays as it is.
		string o = Game("Open\t開く\n[Menu]Pick\t選ぶ\n[UI]Pick\t名前\n[Drop]Pick\tファイル", null, "Open", "Pick");
		string[] drops = { "Computer", "Finder", "AirDrop", "Note", "MyNotes" };
		foreach (string r in drops.Concat(new[] { "Menu", "Name" })) Assert.Contains(r + ": 開く\n", o);
		foreach (string r in drops) Assert.Contains(r + ": ファイル\n", o);
		Assert.Contains("Menu: 選ぶ\n", o);
		Assert.Contains("Name: 名前\n", o);
		Assert.Contains("Say: Pick\n", o);
	}

	[Fact]
	public void WriterLosesWholeWordMode()
	{
		// With no tables, the Writer line still comes first and shows the flag turned off.
		Assert.StartsWith("Writer: writeWholeWords False\n", Game(null, null));
	}

	[Fact]
	public void TmpTextIsTranslatedAndTheThemeFontFallsBackToTheJapaneseFont()
	{
		string o = Game("Hello\tこんにちは\nBye\t漢字…", "Night\t夜", "Hello");
		Assert.Contains("TMP: こんにちは\n", o);
		Assert.Contains("Fallbacks: JP Static SDF\n", o);
		// The 191 kana, 漢, 字, the ellipsis and 夜 from the fragments.
		Assert.Contains("[MMJP] JP font built: chars 195 hasあ=True\n", o);
	}

	[Fact]
	public void DumpModeLogsUntranslatedTextOncePerGroup()
	{
		// The mere presence of dump.on in the MMJP folder turns dumping on, and it is written
		// before patch runs.
		string on = Path.Combine(mmjp, "dump.on");
		Directory.CreateDirectory(mmjp);
		File.WriteAllText(on, "");
		string[] texts = { "Hi\nthere", "Yes", "ハロー" };
		var untr = Lines(Game("Yes\tはい", null, texts)).Where(l => l.Contains("UNTR"));
		// Only the untranslated Latin text is logged, with its newline escaped, once per group
		// even though Drop has five routes. The translated Yes and the Japanese ハロー are not
		// logged.
		Assert.Equal(new[] { "Say", "SheSays", "IThink", "Menu", "UI", "Drop" }.Select(g => "[MMJP] UNTR " + g + "\tHi\\nthere"), untr);
		File.Delete(on);
		Assert.DoesNotContain("UNTR", Game("Yes\tはい", null, texts));
	}

	[Fact]
	public void TablesUnescapeSkipOddLinesAndLetTheLastKeyWin()
	{
		// The comment line, the blank line, the tab-less line and the empty key are skipped. Dup
		// counts once, giving 3 entries, and a trailing lone backslash stays literal.
		string o = Game("# Esc\tcomment\n\nno tab\n\tempty key\nEsc\tA\\nB\\tC\\\\D\nLone\tE\\\nDup\t1\nDup\t2", null, "Esc", "Lone", "Dup", "# Esc");
		Assert.Contains("[MMJP] loaded 3 entries, 0 fragments\n", o);
		Assert.Contains("Say: A\nB\tC\\D\n", o);
		Assert.Contains("Say: E\\\n", o);
		Assert.Contains("Say: 2\n", o);
		Assert.Contains("Say: # Esc\n", o);
		Assert.Contains("Say: Esc\n", Game(null, null, "Esc"));
	}

	[Fact]
	public void LookupFoldsCaseOfShortTextsTrimsPaddingAndChainsFragments()
	{
		// Case is folded for yes but not for the 24-letter text. The padded hello keeps its
		// trailing newline but loses its leading spaces, and the fragments chain cat→dog→bird.
		string o = Game("yes\tはい\ntwenty four letters long\t長い\nhello\tやあ", "cat\tdog\ndog\tbird",
			"YeS", "Twenty Four Letters Long", "  hello \n", "my cat");
		Assert.Contains("Say: はい\n", o);
		Assert.Contains("Say: Twenty Four Letters Long\n", o);
		Assert.Contains("Say: やあ\n\n", o);
		Assert.Contains("Say: my bird\n", o);
	}

	[Fact]
	public void PatcherRefusesBadArguments()
	{
		string o;
		Assert.Equal(1, Run(PatcherExe, out o));
		Assert.StartsWith("usage:", o);
		// tmp has no Managed folder, only Game_Data does.
		Assert.Equal(1, Run(PatcherExe, out o, "patch", tmp));
		Assert.StartsWith("Managed folder not found", o);
		Assert.Equal(1, Run(PatcherExe, out o, "undo", data));
		Assert.StartsWith("unknown command undo", o);
	}

	[Fact]
	public void ApiCheckCountsWhatTheGameLacks()
	{
		// Without System.Core, every reported problem is a missing HashSet line, so the count in
		// the summary must equal those lines.
		File.Delete(Path.Combine(managed, "System.Core.dll"));
		string o;
		Run(PatcherExe, out o, "patch", data);
		int missing = Lines(o).Count(l => l.StartsWith("MISSING type System.Core:System.Collections.Generic.HashSet`1"));
		Assert.True(missing > 0, o);
		Assert.Contains("API check: " + missing + " problem(s)\n", o);
	}

	[Fact]
	public void TextCoreBesidePatcherReplacesTheGamesUntilRestore()
	{
		// The patcher is run from a copy of its build folder, where a file named
		// UnityEngine.TextCoreModule.dll (here just "new") replaces the game's until restore.
		string dir = Path.Combine(tmp, "Patcher"), tc = Path.Combine(managed, "UnityEngine.TextCoreModule.dll");
		Copy(Path.GetDirectoryName(PatcherExe), dir);
		File.WriteAllText(Path.Combine(dir, "UnityEngine.TextCoreModule.dll"), "new");
		byte[] orig = File.ReadAllBytes(tc);
		string o;
		Run(Path.Combine(dir, "Patcher.exe"), out o, "patch", data);
		Assert.Contains("TextCoreModule replaced\n", o);
		Assert.Equal("new", File.ReadAllText(tc));
		Run(Path.Combine(dir, "Patcher.exe"), out o, "restore", data);
		Assert.Equal(orig, File.ReadAllBytes(tc));
	}
}
