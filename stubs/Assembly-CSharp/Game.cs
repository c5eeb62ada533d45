// Stand-in for the game's own Assembly-CSharp.dll: just the types and methods that Patcher.exe
// patches. Each prints what it got as one line.
using System;

namespace Fungus
{
	public class Say
	{
		public string storyText;

		/// <summary>
		/// Only prints the text, whereas Fungus's Say.OnEnter hands storyText to a say dialog for
		/// display and continues the block once it is done.
		/// </summary>
		public virtual void OnEnter() { Console.WriteLine("Say: " + storyText); }
	}

	public class SheSays : Say
	{
		public override void OnEnter() { Console.WriteLine("SheSays: " + storyText); }
	}

	public class IThink : Say
	{
		public override void OnEnter() { Console.WriteLine("IThink: " + storyText); }
	}

	public class Writer
	{
		public bool writeWholeWords = true;

		void Awake() { Console.WriteLine("Writer: writeWholeWords " + writeWholeWords); }
	}

	public class MenuDialog
	{
		public void AddOption(string text) { Console.WriteLine("Menu: " + text); }
	}

	public class SayDialog
	{
		public void SetCharacterName(string name) { Console.WriteLine("Name: " + name); }
	}
}

public class Computer
{
	public void receiveImage(string name) { Console.WriteLine("Computer: " + name); }
}

public class Finder
{
	public void receive(string name) { Console.WriteLine("Finder: " + name); }
}

public class AirDropNotif
{
	public void setDrop(string name) { Console.WriteLine("AirDrop: " + name); }
}

public class Notes
{
	public void setNote(string text) { Console.WriteLine("Note: " + text); }

	public void setMyNotes(string text) { Console.WriteLine("MyNotes: " + text); }
}
