/*
 * Rewrites game assemblies with Mono.Cecil so that chosen methods call hook methods from MMJP.dll,
 * or undoes that rewrite. Main checks the arguments and dispatches to Patch or Restore. Patch
 * keeps a ".mmjp-orig" backup of each assembly it touches and always reads from that backup, so
 * rerunning starts from unpatched code. It then injects calls at method entry or before returns,
 * checks how many methods were patched, writes the results, and copies MMJP.dll and its data files
 * into place. Restore copies the backups back and deletes what Patch installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

// translating Japanese dialogue messages
static class Patcher
{
	/// <summary>
	/// Folder of the running executable; Patch looks here for MMJP.dll, the replacement
	/// TextCoreModule and the data files.
	/// </summary>
	static string Here = AppDomain.CurrentDomain.BaseDirectory;
	
	/// <summary>
	/// Filled by TypesOf, keyed by assembly name, so CheckApi reads each assembly at most once per
	/// run; absent assemblies are cached as empty maps.
	/// </summary>
	static Dictionary<string, Dictionary<string, TypeDefinition>> cache
		= new Dictionary<string, Dictionary<string, TypeDefinition>>();
	
	/// <summary>
	/// Exit codes: 0 success, 1 bad usage or missing input, 2 any exception, 3 too few methods
	/// patched.
	/// </summary>
	static int Main(string[] args)
	{
		try {
			if (args.Length < 2) { Console.WriteLine("usage: Patcher.exe patch|restore <missed messages._Data>"); return 1; }
			// Trailing separators are dropped, e.g. "X_Data\" becomes "X_Data" and managed becomes
			// "X_Data\Managed".
			string data = args[1].TrimEnd('\\', '/'),
				managed = Path.Combine(data, "Managed");
			if (!Directory.Exists(managed)) { Console.WriteLine("Managed folder not found: " + managed); return 1; }
			if (args[0] == "restore") return Restore(data, managed);
			if (args[0] == "patch") return Patch(data, managed);
			Console.WriteLine("unknown command " + args[0]);
			return 1;
		} catch (Exception ex) { Console.WriteLine("ERROR: " + ex); return 2; }
	}

	/// <summary>
	/// Only files with a backup are touched, and each backup is deleted after use, so a second run
	/// changes nothing.
	/// </summary>
	static int Restore(string data, string managed)
	{
		foreach (string f in new[] { "Assembly-CSharp.dll", "Unity.TextMeshPro.dll", "UnityEngine.TextCoreModule.dll" }) {
			string live = Path.Combine(managed, f), backup = live + ".mmjp-orig";
			if (File.Exists(backup)) { File.Copy(backup, live, true); File.Delete(backup); Console.WriteLine("restored " + f); }
		}
		string mm = Path.Combine(managed, "MMJP.dll");
		if (File.Exists(mm)) File.Delete(mm);
		string mmjp = Path.Combine(data, "MMJP");
		if (Directory.Exists(mmjp)) Directory.Delete(mmjp, true);
		Console.WriteLine("done");
		return 0;
	}

	static int Patch(string data, string managed)
	{
		string mmjpDll = Path.Combine(Here, "MMJP.dll");
		if (!File.Exists(mmjpDll)) { Console.WriteLine("MMJP.dll not found next to Patcher.exe"); return 1; }

		// back up once
		string csPath = Path.Combine(managed, "Assembly-CSharp.dll"),
			tmpPath = Path.Combine(managed, "Unity.TextMeshPro.dll");
		foreach (string live in new[] { csPath, tmpPath }) {
			string backup = live + ".mmjp-orig";
			// The first run saves the original; later runs put the original back first, so the
			// live file is unpatched if a later step fails.
			if (!File.Exists(backup)) File.Copy(live, backup); else File.Copy(backup, live, true);
		}

		// MMJP.Hooks
		var resolver = new DefaultAssemblyResolver();
		// Lets Cecil resolve references into the game's assemblies while reading modules.
		resolver.AddSearchDirectory(managed);
		var rp = new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Immediate };
		var hooksMod = ModuleDefinition.ReadModule(mmjpDll, rp);
		var hookType = hooksMod.GetType("MMJP.Hooks");
		// First throws if a hook is absent; Main catches that and returns 2.
		var trM = hookType.Methods.First(m => m.Name == "Tr");
		var onSayM = hookType.Methods.First(m => m.Name == "OnSay");
		var onWriterM = hookType.Methods.First(m => m.Name == "OnWriter");
		var onTmpM = hookType.Methods.First(m => m.Name == "OnTmp");
		// Only prints problems; patching goes on regardless.
		CheckApi(hooksMod, managed);

		// ---------- Assembly-CSharp ----------
		var csMod = ModuleDefinition.ReadModule(csPath + ".mmjp-orig", rp);
		// Imported references let csMod's IL call methods defined in MMJP.dll.
		var tr = csMod.ImportReference(trM);
		var onSay = csMod.ImportReference(onSayM);
		var onWriter = csMod.ImportReference(onWriterM);
		int done = 0;
		foreach (var t in new[] { "Fungus.Say", "Fungus.SheSays", "Fungus.IThink" })
			done += InsertPrologue(csMod, t, "OnEnter", il => {
				// Pushing this and calling the hook leaves the stack empty only if the hook takes
				// the instance and returns nothing.
				var first = il.Body.Instructions[0];
				il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
				il.InsertBefore(first, il.Create(OpCodes.Call, onSay));
			});
		done += InsertPrologue(csMod, "Fungus.Writer", "Awake", il => {
			var first = il.Body.Instructions[0];
			il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
			il.InsertBefore(first, il.Create(OpCodes.Call, onWriter));
		});
		// The last argument is the group label passed to Tr along with the string.
		done += TrArg(csMod, tr, "Fungus.MenuDialog", "AddOption", "Menu");
		done += TrArg(csMod, tr, "Computer", "receiveImage", "Drop");
		done += TrArg(csMod, tr, "Finder", "receive", "Drop");
		done += TrArg(csMod, tr, "AirDropNotif", "setDrop", "Drop");
		done += TrArg(csMod, tr, "Notes", "setNote", "Drop");
		done += TrArg(csMod, tr, "Notes", "setMyNotes", "Drop");
		done += TrArg(csMod, tr, "Fungus.SayDialog", "SetCharacterName", "UI");
		Console.WriteLine("Assembly-CSharp: " + done + " methods patched");
		// Eleven is three Say-like OnEnter methods, plus Writer.Awake, plus seven TrArg targets,
		// when each has exactly one method with a body of that name.
		if (done < 11) { Console.WriteLine("ERROR: expected at least 11 patched methods"); return 3; }
		WriteTo(csMod, csPath);

		// ---------- Unity.TextMeshPro ----------
		var tmpMod = ModuleDefinition.ReadModule(tmpPath + ".mmjp-orig", rp);
		var trT = tmpMod.ImportReference(trM);
		var onTmp = tmpMod.ImportReference(onTmpM);
		// Hooking the property setter sends every text assignment made through TMP_Text to Tr with
		// group "UI".
		int tdone = TrArg(tmpMod, trT, "TMPro.TMP_Text", "set_text", "UI");
		// Counts methods, not return sites, so one OnEnable adds 1.
		tdone += InsertBeforeRets(tmpMod, "TMPro.TextMeshProUGUI", "OnEnable", onTmp);
		Console.WriteLine("Unity.TextMeshPro: " + tdone + " methods patched");
		// Two means both the setter and OnEnable were found and patched.
		if (tdone < 2) { Console.WriteLine("ERROR: TMP patch failed"); return 3; }
		WriteTo(tmpMod, tmpPath);

		// ---------- TextCoreModule + assets ----------
		string tcOrig = Path.Combine(managed, "UnityEngine.TextCoreModule.dll"),
			tcNew = Path.Combine(Here, "UnityEngine.TextCoreModule.dll");
		// The TextCoreModule replacement is optional; without it the game's copy stays as is.
		if (File.Exists(tcNew)) {
			if (!File.Exists(tcOrig + ".mmjp-orig")) File.Copy(tcOrig, tcOrig + ".mmjp-orig");
			File.Copy(tcNew, tcOrig, true);
			Console.WriteLine("TextCoreModule replaced");
		}
		File.Copy(mmjpDll, Path.Combine(managed, "MMJP.dll"), true);
		string mmjpDir = Path.Combine(data, "MMJP");
		Directory.CreateDirectory(mmjpDir);
		foreach (string f in new[] { "ja.tsv", "ja_frag.tsv", "NotoSansJP-Regular.ttf" }) {
			string src = Path.Combine(Here, f);
			if (File.Exists(src)) File.Copy(src, Path.Combine(mmjpDir, f), true);
			else Console.WriteLine("WARN: " + f + " not found");
		}
		Console.WriteLine("done");
		return 0;
	}

	// ---------- cecil plumbing ----------
	static void WriteTo(ModuleDefinition mod, string path)
	{
		// Writing to a side file first means a failed Write leaves the live assembly untouched.
		string tmp = path + ".new";
		mod.Write(tmp);
		mod.Dispose();
		File.Copy(tmp, path, true);
		File.Delete(tmp);
	}

	static IEnumerable<MethodDefinition> Find(ModuleDefinition mod, string type, string method)
	{
		var td = mod.GetType(type);
		if (td == null) { Console.WriteLine("WARN: type not found: " + type); return new MethodDefinition[0]; }
		// HasBody skips abstract and extern methods; every overload with a body is returned, so
		// one name can count more than once.
		var found = td.Methods.Where(x => x.Name == method && x.HasBody).ToList();
		if (found.Count == 0) Console.WriteLine("WARN: method not found: " + type + "::" + method);
		return found;
	}

	static int InsertPrologue(ModuleDefinition mod, string type, string method, Action<ILProcessor> act)
	{
		int n = 0;
		foreach (var m in Find(mod, type, method)) { act(m.Body.GetILProcessor()); n++; }
		return n;
	}

	static int TrArg(ModuleDefinition mod, MethodReference tr, string type, string method, string group)
	{
		int n = 0;
		foreach (var m in Find(mod, type, method)) {
			// Only the first string parameter is rewritten, e.g. setNote(string s) starts with s =
			// Tr(s, "Drop"); methods without one are skipped and not counted.
			var p = m.Parameters.FirstOrDefault(x => x.ParameterType.FullName == "System.String");
			if (p == null) continue;
			var il = m.Body.GetILProcessor();
			var first = m.Body.Instructions[0];
			il.InsertBefore(first, il.Create(OpCodes.Ldarg, p));
			il.InsertBefore(first, il.Create(OpCodes.Ldstr, group));
			il.InsertBefore(first, il.Create(OpCodes.Call, tr));
			il.InsertBefore(first, il.Create(OpCodes.Starg, p));
			n++;
		}
		return n;
	}

	// TryEnd of a protected block may point to a Ret; inserting before would put
	// the hook inside the block.
	static int InsertBeforeRets(ModuleDefinition mod, string type, string method, MethodReference hook)
	{
		int n = 0;
		foreach (var m in Find(mod, type, method)) {
			var il = m.Body.GetILProcessor();
			// Copied to a list because the inserts below change the instruction collection.
			var rets = m.Body.Instructions.Where(x => x.OpCode == OpCodes.Ret).ToList();
			foreach (var ret in rets) {
				var load = il.Create(OpCodes.Ldarg_0);
				il.InsertBefore(ret, load);
				il.InsertBefore(ret, il.Create(OpCodes.Call, hook));
				// Branches and switch tables that jumped to the ret now jump to the inserted load,
				// so every path to that return runs the hook.
				foreach (var ins in m.Body.Instructions) {
					if (ins == load) continue;
					if (ins.Operand == ret) ins.Operand = load;
					else if (ins.Operand is Instruction[]) {
						var arr = (Instruction[])ins.Operand;
						for (int i = 0; i < arr.Length; i++) if (arr[i] == ret) arr[i] = load;
					}
				}
				// The handler's end, start and filter are moved the same way, so the new code
				// lands where the ret used to begin.
				foreach (var eh in m.Body.ExceptionHandlers) {
					if (eh.TryEnd == ret) eh.TryEnd = load;
					if (eh.HandlerEnd == ret) eh.HandlerEnd = load;
					if (eh.HandlerStart == ret) eh.HandlerStart = load;
					if (eh.FilterStart == ret) eh.FilterStart = load;
				}
			}
			n++;
		}
		return n;
	}

	// preflight: every TypeRef/MethodRef/FieldRef that targets the game's assemblies
	// must resolve.
	static Dictionary<string, TypeDefinition> TypesOf(string asmName, string managed)
	{
		Dictionary<string, TypeDefinition> d;
		if (cache.TryGetValue(asmName, out d)) return d;
		string p = Path.Combine(managed, asmName + ".dll");
		d = new Dictionary<string, TypeDefinition>();
		if (File.Exists(p))
			foreach (var t in ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(p))).GetTypes()) d[t.FullName] = t;
		cache[asmName] = d;
		return d;
	}

	static void CheckApi(ModuleDefinition mm, string managed)
	{
		int bad = 0;
		var seen = new HashSet<string>();
		// Lists methods and fields referenced by MMJP.dll, including those in other assemblies.
		foreach (var mr in mm.GetMemberReferences()) {
			var owner = mr.DeclaringType;
			if (owner == null) continue;
			string scope = owner.Scope.Name;
			// References to MMJP's own types need no check.
			if (scope == "MMJP") continue;
			// netstandard references are looked up in the mscorlib.dll found in Managed.
			if (scope == "netstandard") scope = "mscorlib";
			var types = TypesOf(scope, managed);
			// A generic instance such as List`1<String> is looked up by its definition List`1.
			string full = owner.IsGenericInstance ? owner.GetElementType().FullName : owner.FullName;
			string key = scope + ":" + full + "::" + mr.Name;
			// TextCoreModule is skipped because Patch may replace it with the copy next to
			// Patcher.exe.
			if (scope.Contains("TextCoreModule")) continue;
			// The key ignores signatures, so overloads sharing a name are checked and reported
			// once.
			if (!seen.Add(key)) continue;
			TypeDefinition td;
			if (!types.TryGetValue(full, out td)) { Console.WriteLine("MISSING type " + scope + ":" + full + " (for " + mr.Name + ")"); bad++; continue; }
			bool found = false;
			// Matches by name only and walks base types within the same assembly; a member
			// inherited from another assembly is reported missing.
			while (td != null && !found) {
				if (td.Methods.Any(x => x.Name == mr.Name) || td.Fields.Any(x => x.Name == mr.Name)) found = true;
				td = td.BaseType != null && types.ContainsKey(td.BaseType.FullName) ? types[td.BaseType.FullName] : null;
			}
			if (!found) { Console.WriteLine("MISSING member " + scope + ":" + full + "::" + mr.Name); bad++; }
		}
		Console.WriteLine(bad == 0 ? "API check: OK" : "API check: " + bad + " problem(s)");
	}
}
