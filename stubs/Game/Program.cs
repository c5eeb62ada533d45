// Stand-in for the game's engine side: it runs each text given on the command line through
// every route that Patcher.exe patches, as the game would.
using System;
using System.Linq;
using System.Reflection;
using Fungus;
using TMPro;
using UnityEngine;

static class Program
{
	// The engine sends Awake and OnEnable to the component, whatever their access.
	static void Send(object o, string message)
	{
		o.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);
	}

	static void Main(string[] args)
	{
		Send(new Writer(), "Awake");
		TMP_FontAsset theme = ScriptableObject.CreateInstance<TMP_FontAsset>();
		theme.name = "Theme SDF";
		foreach (string s in args) {
			foreach (Say say in new[] { new Say(), new SheSays(), new IThink() }) {
				say.storyText = s;
				say.OnEnter();
			}
			new MenuDialog().AddOption(s);
			new SayDialog().SetCharacterName(s);
			new Computer().receiveImage(s);
			new Finder().receive(s);
			new AirDropNotif().setDrop(s);
			Notes notes = new Notes();
			notes.setNote(s);
			notes.setMyNotes(s);
			TextMeshProUGUI tmp = new TextMeshProUGUI { font = theme };
			tmp.text = s;
			Send(tmp, "OnEnable");
			Console.WriteLine("TMP: " + tmp.text);
			if (theme.fallbackFontAssetTable != null)
				Console.WriteLine("Fallbacks: " + string.Join(", ", theme.fallbackFontAssetTable.Select(f => f.name)));
		}
	}
}
