/*
 * Hosts the debug and command pages in one draggable IMGUI window and switches between them. Awake
 * builds the page list, Start picks the debug page and loads the window icons, and OnGUI runs each
 * GUI pass: it sizes the window rect from m_guixsize and m_guiysize, registers that rect with
 * InputManager, handles hiding, then calls GUI.Window with DoMyWindow. DoMyWindow pushes the size
 * into the current page, calls its Activate, draws the mode buttons and handles the minimize icon.
 * Pressing the back-quote key shows the window again after it has been closed.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.GUIWindowBase;

//GUIManager is mono behaviour so that we will able to make connection to
//gameobject and monobehaviour scripts and then  we can show them out here.
public class GUIManager : MonoBehaviour
{
	public float m_guixsize = 410.0f;
	public float m_guiysize = 375.0f;
	
	private GUIWindowBase m_curpage = null;
	private Vector2 m_stpos;
	
	/// <summary>
	/// Window rect in screen space; OnGUI resizes it from the size fields each pass, and GUI.Window
	/// returns its new position when dragged.
	/// </summary>
	private Rect m_winRect = new Rect(0,200,410,375);
	private List<GUIWindowBase> m_winList = new List<GUIWindowBase>();
	
	GuiWindowState m_winstate = GuiWindowState.Normal;
	guiMode m_guimode = guiMode.DebugM;
	Event e;
	GUISkin m_skin = null;
	
	/// <summary>
	/// Size restored when leaving command mode or restoring from minimized.
	/// </summary>
	private float m_prevxsize = 410.0f;
	private float m_prevysize = 375.0f;
	
	private List<Texture2D> m_texList = new List<Texture2D>();
	/// <summary>
	/// Clicks counted while the window is hidden; clickcount2 counts clicks while it is minimized.
	/// </summary>
	int clickcount = 0;
	int clickcount2 = 0;
	string m_modename = string.Empty;
	bool m_show = true;
	Vector2 mousepos = Vector2.zero;
	/// <summary>
	/// Tracks whether the window rect is registered with InputManager, and which rect, so it is
	/// re-registered only when the rect changes.
	/// </summary>
	bool uiBlockerRegistered = false;
	Rect registeredWindowRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Runs after Awake, so getPage finds the pages built there.
	/// </summary>
	void Start ()
	{
		m_stpos.x = m_stpos.y = 0;

		m_guimode = guiMode.DebugM;
		m_curpage = getPage("DebugMode");
		
		Texture2D mtex = null;
		mtex = Resources.Load("UI/GUIDebug/Icon/mini") as Texture2D;
		m_texList.Add(mtex);
		
		mtex = Resources.Load("UI/GUIDebug/Icon/closewin") as Texture2D;
		m_texList.Add(mtex);
		
		mtex = Resources.Load("UI/GUIDebug/Icon/window") as Texture2D;
		m_texList.Add(mtex);
	}
	
	/// <summary>
	/// Page names must match the strings passed to getPage; GUIDebugWindow.Init also hooks the
	/// Unity log callback.
	/// </summary>
	void RegisterGUIPages()
	{
		GUIWindowBase gb ;
		
		gb = new GUICommandWindow();
		gb.m_winname = "CommandMode";
		gb.Init();
		m_winList.Add(gb);

		gb = new GUIDebugWindow();
		gb.Init();
		gb.m_winname = "DebugMode";
		m_winList.Add(gb);
	}
	
	void Awake()
	{
		RegisterGUIPages();
	}
	
	/////////////////////////////////////////////////
	//Debug menu
	/////////////////////////////////////////////////
	void DrawMenuTab()
	{
		GUI.color = Color.white;
		// In debug mode, two buttons switch pages; entering command mode saves the current size
		// and sets the fixed 715 by 375.
		if(m_guimode == guiMode.DebugM)
		{
			if(GUI.Button(new Rect(15,30,110,30), "DebugMode"))
			{
				m_guimode = guiMode.DebugM;
				m_modename = string.Empty;
				m_curpage = getPage("DebugMode");
				
				m_prevxsize = m_guixsize;
				m_prevysize = m_guiysize;
			}
			if(GUI.Button(new Rect(125,30,110,30), "CommandMode"))
			{
				m_guimode = guiMode.CommandM;
				m_modename = "CommandMode";
				m_curpage = getPage("CommandMode");
				
				m_prevxsize = m_guixsize;
				m_prevysize = m_guiysize;
				
				m_guixsize = 715.0f;
				m_guiysize = 375.0f;
			}
		}
		else if(m_guimode == guiMode.DebugM)
		{
			if(GUI.Button(new Rect(255,8,80,25), "CmdMode"))
			{
				m_guimode = guiMode.CommandM;
				m_modename = "CommandMode";
				m_curpage = getPage("CommandMode");
				
				m_prevxsize = m_guixsize;
				m_prevysize = m_guiysize;
				
				m_guixsize = 715.0f;
				m_guiysize = 375.0f;
			}
		}
		else if(m_guimode == guiMode.CommandM)
		{
			// The button scales with the window: at width 715, x is 50*715/410 ≈ 87.2.
			if(GUI.Button(new Rect(50*(m_guixsize/410.0f),330*(m_guiysize/375.0f),110*(m_guixsize/410.0f),30*(m_guiysize/375.0f)), "DebugMode"))
			{
				m_guimode = guiMode.DebugM;
				m_modename = string.Empty;
				m_curpage = getPage("DebugMode");
				m_guixsize = m_prevxsize;
				m_guiysize = m_prevysize;
			}
		}
	}
	
	/// <summary>
	/// Window function called by GUI.Window; its coordinates are relative to the window.
	/// </summary>
	void DoMyWindow(int windowID)
	{	
		e = UnityEngine.Event.current;
		
		if(m_winstate == GuiWindowState.Normal)
		{
			if(m_curpage != null)
			{
				// The page reads its layout size from these fields, so they must be set before
				// Activate.
				m_curpage.m_guixsize = m_guixsize;
				m_curpage.m_guiysize = m_guiysize;
				m_curpage.Activate();
			}
			DrawMenuTab();
			
			Vector2 mt = new Vector2();
			// The minimize icon sits 25 left of the close icon: at width 410 it is at 347 and the
			// close icon is at 372.
			mt.x = 372 + (m_guixsize - 410) - 25;
			
			Texture2D mtex = m_texList[0];
			if(mtex != null)
			{
				GUI.color = Color.white;
				GUI.DrawTexture(new Rect(mt.x, 10, 25,25),mtex);
			}
			
			if(new Rect(mt.x, 10, 25, 25).Contains(UnityEngine.Event.current.mousePosition))
			{
				// The hit test uses the IMGUI mouse position, but the press comes from Input.
				if(Input.GetMouseButtonDown(0))
				{
					m_winstate = GuiWindowState.Minimize;
					
					m_modename = string.Empty;
					if(m_guimode != guiMode.CommandM)
					{
						// Command mode always restores to 715 by 375, so only other modes save
						// their size.
						m_prevxsize = m_guixsize;
						m_prevysize = m_guiysize;
					}
					m_guixsize = 240.0f;
					m_guiysize = 50.0f;
					EnableDisableScripts(false);
				}
			}
			
			mtex = m_texList[1];
			if(mtex != null)
			{
				GUI.color = Color.white;
				GUI.DrawTexture(new Rect(372 + (m_guixsize - 410), 10, 25,25),mtex);
			}
		}
		if(m_winstate == GuiWindowState.Minimize)
		{
			Texture2D mtex = m_texList[0];
			if(mtex != null)
			{
				GUI.color = Color.white;
				// Minimized width is 240, so the icon is at 345*240/410 - 25 ≈ 177 and the close
				// icon is at ≈ 202.
				GUI.DrawTexture(new Rect(345 *(m_guixsize/410.0f) - 25, 10, 25,25),mtex);		
			}
			if(new Rect(345 *(m_guixsize/410.0f) - 25, 10, 25, 25).Contains(UnityEngine.Event.current.mousePosition))
			{
				if(Input.GetMouseButtonDown(0))
				{
					if(m_guimode != guiMode.CommandM)
					{
						m_guixsize = m_prevxsize;
						m_guiysize = m_prevysize;
					}
					else
					{
						m_guixsize = 715.0f;
						m_guiysize = 375.0f;
					}
					
					m_winstate = GuiWindowState.Normal;
					
					if(m_guimode == guiMode.CommandM)
					{
						m_modename = "CommandMode";
					}
					else
					{
						m_modename = string.Empty;
					}
					
					clickcount = 0;
				}
			}
			
			mtex = m_texList[1];
			if(mtex != null)
			{
				GUI.color = Color.white;
				GUI.DrawTexture(new Rect(345 *(m_guixsize/410.0f), 10, 25,25),mtex);
			}
			
			//Draw Icon
			if(m_guimode == guiMode.DebugM)
			{
				// The minimized bar shows MyDebug's warning and error counts in debug mode.
				GUI.Label(new Rect(20,15,100,25),"Warning: " + MyDebug.m_numWarning);
				GUI.Label(new Rect(120,15,100,25),"Error: " + MyDebug.m_numError);
			}
		}
		//Make the windows be draggable.
		GUI.DragWindow();
	}
	
	/// <summary>
	/// Linear search by m_winname; it returns the first match, or null if no page matches.
	/// </summary>
	GUIWindowBase getPage(string pname)
	{
		GUIWindowBase mbase = null;
		int winListSize = m_winList.Count;
		for(int i=0;i<winListSize;i++)
		{
			string s = m_winList[i].m_winname;
			if(s == pname)
			{
				mbase = m_winList[i];
				break;
			}
		}
		return mbase;
	}
	
	void Update()
	{
		// Back-quote shows the window again and clears both click counters.
		if(Input.GetKeyDown(KeyCode.BackQuote))
		{
			m_show = true;
			clickcount = 0;
			clickcount2 = 0;
		}
	}
	
	/// <summary>
	/// Runs before GUI.Window each pass: it handles clicks on the close icon, counts clicks while
	/// the window is hidden or minimized, and releases InputManager areas when the window is
	/// hidden.
	/// </summary>
	void CheckCloseWindow()
	{
		if(m_show)
		{
			if(Input.GetMouseButtonDown(0))
			{

				if(m_winstate == GuiWindowState.Normal)
				{
					// The close icon is tested in screen space, so the window's position is added
					// to the window-space offsets used in DoMyWindow.
					if(new Rect(m_winRect.x + 372 + (m_guixsize - 410), m_winRect.y+10, 25, 25).Contains(mousepos))
					{
						m_show = false;
						EnableDisableScripts(false);
						clickcount++;
					}
				}
				else if(m_winstate == GuiWindowState.Minimize)
				{
					if(new Rect(m_winRect.x + 345 + (m_guixsize - 410) + 25, m_winRect.y+10, 25, 25).Contains(mousepos))
					{
						m_show = false;
						EnableDisableScripts(false);
						clickcount++;
					}
				}
			}
		}
		else
		{
			
			if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
			{
				clickcount++;
			}
			// Three counted clicks, or any key press, while the window is hidden call
			// EnableDisableScripts(true) and restart the count.
			if(clickcount >= 3)
			{
				EnableDisableScripts(true);
				clickcount = 0;
			}
			if(Event.current.type == EventType.KeyDown)
			{
				EnableDisableScripts(true);
				clickcount = 0;
			}
		}
		
		//Minimize mode
		if(m_winstate == GuiWindowState.Minimize && m_show)
		{
			if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
			{
				clickcount2++;
			}
			if(clickcount2 >= 3)
			{
				EnableDisableScripts(true);
				clickcount2 = 0;
			}
		}
		
		if(!m_show)
		{
			// Clearing the flag makes OnGUI register the rect again on the next pass.
			InputManager.ReleaseAllUnityGUIAreas(this);
			uiBlockerRegistered = false;
		}
	}
	
	void EnableDisableScripts(bool toggle)
	{
	}

	/////////////////////////////////////////////////
	//GUI role
	/////////////////////////////////////////////////
	void OnGUI()
	{				
		if(m_skin == null)
		{
			// The skin is loaded on the first GUI pass and reused afterwards.
			m_skin = Resources.Load("UI/GUIDebug/Amiga500GUISkin") as GUISkin;
		}
		
		m_winRect.xMin += m_stpos.x;
		m_winRect.yMin += m_stpos.y;
		
		// Setting the max from the min keeps the position and applies any size change made in the
		// last pass.
		m_winRect.xMax = m_winRect.xMin + m_guixsize;
		m_winRect.yMax = m_winRect.yMin + m_guiysize;

		if(!uiBlockerRegistered)
		{
			InputManager.RegisterUnityGUIArea(this, m_winRect);
			registeredWindowRect = m_winRect;
			uiBlockerRegistered = true;
		}
		else if(m_winRect != registeredWindowRect)
		{
			// Releases the old area before registering the moved or resized rect.
			InputManager.ReleaseAllUnityGUIAreas(this);
			InputManager.RegisterUnityGUIArea(this, m_winRect);
			registeredWindowRect = m_winRect;
		}
		
		e = UnityEngine.Event.current;
		mousepos = e.mousePosition;
		
		CheckCloseWindow();
		
		if(m_show)
		{
			if(m_winstate == GuiWindowState.Normal)
			{
				EnableDisableScripts(true);
			}
		
			// Window id 1 with DoMyWindow as the body; the returned rect carries any drag into the
			// next pass.
			m_winRect = GUI.Window(1,m_winRect,DoMyWindow,m_modename,m_skin.GetStyle("window"));
			// A mouse inside the window bounds calls EnableDisableScripts(false) after the window
			// is drawn.
			if(e.mousePosition.x <= (m_winRect.x+m_guixsize))
			{
				if(e.mousePosition.x >= (m_winRect.x))
				{
					if(e.mousePosition.y <= (m_winRect.y+m_guiysize))
					{
						if(e.mousePosition.y >= (m_winRect.y))
						{
		                   EnableDisableScripts(false);
						}
					}
				}
			}
		}
	}//OnGUI
	
	/// <summary>
	/// Same scan as in GUIDebugWindow: it returns the index where key first fully matches in str,
	/// or -1.
	/// </summary>
	int findIndexofWord(string str, string key)
	{
		int keyindex = 0;
		for (int i = 0; i < str.Length; i++)
        {
            if (str[i] == key[keyindex])
            {
                keyindex++;
            }
            else if (str[i] != key[keyindex])
            {
                keyindex = 0;
				
                if (key[keyindex] == str[i])
                {
                    keyindex++;
                }
            }
            if (keyindex == key.Length)
            {
                return i - (keyindex - 1);
            }
        }
        return -1;
	}
}//class GUIManager
