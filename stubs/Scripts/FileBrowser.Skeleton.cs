// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class FileBrowser : UnityEngine.MonoBehaviour
{
	public UnityEngine.GUISkin guiSkin;
	public void OpenFileWindow(FileBrowser.FileNameSelected callback, string extension) { throw null; }
	public void SaveFileWindow(FileBrowser.FileNameSelected callback, string defaultName, string extension) { throw null; }
	public void SetPath(string path) { throw null; }
	public delegate void FileNameSelected(string action, string filepath);
}
