// Stands in for the FileBrowser script (an IMGUI file dialog from outside the project): a window
// listing the folder's files with the extension; the callback gets "OpenFile" or "SaveFile" and
// the chosen path, or "Cancel" and null.
using System;
using System.IO;
using UnityEngine;

public partial class FileBrowser : MonoBehaviour
{
	public delegate void FileNameSelected(string action, string filepath);

	public GUISkin guiSkin;

	string path = Environment.CurrentDirectory;
	string extension, fileName;
	string[] files;
	bool saving;
	FileNameSelected callback;
	Vector2 scroll;

	public void SetPath(string path)
	{
		this.path = path;
	}

	public void OpenFileWindow(FileNameSelected callback, string extension)
	{
		Open(callback, null, extension, false);
	}

	public void SaveFileWindow(FileNameSelected callback, string defaultName, string extension)
	{
		Open(callback, defaultName, extension, true);
	}

	void Open(FileNameSelected callback, string fileName, string extension, bool saving)
	{
		this.callback = callback;
		this.fileName = fileName;
		this.extension = extension;
		this.saving = saving;
		files = Directory.GetFiles(path, "*" + extension);
	}

	void OnGUI()
	{
		if (callback != null)
			GUI.Window(0, new Rect(50, 50, 400, 400), DrawWindow, saving ? "Save" : "Open");
	}

	void DrawWindow(int id)
	{
		scroll = GUI.BeginScrollView(new Rect(10, 25, 380, 280), scroll, new Rect(0, 0, 360, files.Length * 25));
		for (int i = 0; i < files.Length; i++)
			if (GUI.Button(new Rect(0, i * 25, 360, 24), Path.GetFileName(files[i])))
				fileName = Path.GetFileName(files[i]);
		GUI.EndScrollView();
		fileName = GUI.TextField(new Rect(10, 315, 380, 24), fileName ?? "");
		if (GUI.Button(new Rect(10, 350, 185, 30), saving ? "Save" : "Open") && fileName != "")
			Close(saving ? "SaveFile" : "OpenFile", Path.Combine(path, Path.ChangeExtension(fileName, extension)));
		if (GUI.Button(new Rect(205, 350, 185, 30), "Cancel"))
			Close("Cancel", null);
	}

	void Close(string action, string filepath)
	{
		FileNameSelected done = callback;
		callback = null;
		done(action, filepath);
	}
}
