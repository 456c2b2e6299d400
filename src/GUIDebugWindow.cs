/*
 * Collects Unity's error, exception and warning log messages into MyDebug through a log callback
 * and draws them as a filterable IMGUI page. Init loads the three icons, fills the message-type
 * names and registers HandleLog; after that, the host window calls Activate on each GUI pass with
 * the current size. Activate draws a detail pane, a scrolling message list filtered by message
 * type and area, a strip of area buttons and the type buttons, and one of three Process methods
 * fills the list. Clicking a row copies its message and detail text into dest, which the detail
 * pane shows. The log callback's writes and the drawing code's reads of the MyDebug lists share
 * _locker.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.GUIWindowBase ;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.DebuggingInfo;

public class GUIDebugWindow : GUIWindowBase
{
	/// <summary>
	/// Subtracted from each area button's slot, which shifts the strip left by that many 100-unit
	/// buttons; nothing here changes it from 0.
	/// </summary>
	int m_stindex = 0;
	Vector2 m_mousepos;
	/// <summary>
	/// Type filter; it holds one of the m_DebugNames entries and picks which Process method fills
	/// the list.
	/// </summary>
	string m_msgmode = "All";
	/// <summary>
	/// Area filter; it is "All" or the name of the last clicked area button.
	/// </summary>
	string m_objtypemsg = "All";
	Vector2 m_stpos = Vector2.zero;	
	Rect m_winRect = new Rect(0,0,410,375);
	/// <summary>
	/// Icons by index: [0] error, [1] info, [2] warning, which is the order Init loads them in.
	/// </summary>
	List<Texture2D> m_texList = new List<Texture2D>();
	List<string> m_DebugNames = new List<string>();
	/// <summary>
	/// Text of the clicked row, its message followed by its detail text, shown in the lower pane.
	/// </summary>
	string dest = string.Empty;
	/// <summary>
	/// Scroll positions: this one is for the detail pane, the next is for the message list and the
	/// last is for the area strip; row and filter clicks reset the first two to the top.
	/// </summary>
	Vector2 scrollViewVector2 = Vector2.zero;
	Vector2 scrollViewVector = Vector2.zero;
	Vector2 scrollViewVector3 = Vector2.zero;
	
	string stack;
	LogType logtype;
	Event e;
	/// <summary>
	/// Index of the clicked row inside the list being drawn, or -1 after a filter change; the label
	/// of the row with this index is drawn yellow.
	/// </summary>
	int m_hilightIndex = -1;
	
	/// <summary>
	/// Guards the MyDebug lists between HandleLog and the drawing methods.
	/// </summary>
	object _locker = new object();
	
	/// <summary>
	/// List bottom reached on the last draw; Activate uses it for the scroll content height and
	/// then resets it to 100, so that height trails the rows by one pass.
	/// </summary>
	float y = 100;
	
	public GUIDebugWindow()
	{
	}
	
	/// <summary>
	/// Must run before Activate, because the Process methods index m_texList[0] to [2].
	/// </summary>
	public override void Init()
	{
		Texture2D mtex = null;
		mtex = Resources.Load("UI/GUIDebug/Icon/Error") as Texture2D;
		m_texList.Add(mtex);
		
		mtex = Resources.Load("UI/GUIDebug/Icon/Info") as Texture2D;
		m_texList.Add(mtex);
		
		mtex = Resources.Load("UI/GUIDebug/Icon/Warning") as Texture2D;
		m_texList.Add(mtex);
		
		m_stpos.x = m_stpos.y = 0;
		
		m_DebugNames.Add("All");
		m_DebugNames.Add("Error");
		m_DebugNames.Add("Warning");
		m_DebugNames.Add("Info");
		
		m_guixsize = 410.0f;
		m_guiysize = 375.0f;
		EnableDebugCallback();
	}
	
	/// <summary>
	/// Scans str once, moving keyindex forward while characters match key, and on a mismatch
	/// restarts at 0 and retests the current character against key[0]; when keyindex reaches
	/// key.Length it returns the match start. For example, str "abFile" with key "File" completes
	/// at i = 5 and returns 5 - 3 = 2. Returns -1 if no match completes.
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
	
	void EnableDebugCallback()
	{
		Application.RegisterLogCallback(HandleLog);
	}
	
	void DisableDebugCallback()
	{
		Application.RegisterLogCallback(null);
	}
	
	/// <summary>
	/// Unity calls this for each log message while the callback is registered; it stores the stack
	/// trace and type in fields before forwarding.
	/// </summary>
	void HandleLog(string logString, string stackTrace, LogType type)
	{
		stack = stackTrace;
		this.logtype = type;		
		// Used only by the warning branch, which keeps the text before the first "File".
		int index = findIndexofWord(logString,"File");
		
		lock(_locker)
		{
			// Only exceptions, errors and warnings are forwarded; other log types are dropped.
			if(this.logtype == LogType.Exception || this.logtype == LogType.Error)
			{
				MyDebug.Error("Unity Debug", logString, stack);
			}
			else if(this.logtype == LogType.Warning)
			{
				MyDebug.Warning("Unity Debug", index >= 0 ? logString.Substring(0,index) : logString, stack); 
			}
		}
	}
   
	public override void Activate()
	{
		e = Event.current;
		
		//Log list
		GUI.Box(new Rect(25,100,m_guixsize-50,m_guiysize-125),string.Empty);
		// Rough content height for the detail text, with integer division: a 154-character dest
		// gives 154*30/77 + 30 = 90.
		int maxh = dest.Length*30/77 + 30;
		// Content width scales with the window and is 400 at the default width of 410.
		scrollViewVector2 = GUI.BeginScrollView(new Rect(25,270,m_guixsize-50,m_guiysize-295), scrollViewVector2, 
				new Rect(25,270,400*(m_guixsize/410),maxh));
        GUI.Label(new Rect(25,275,340*(m_guixsize/410),2000), dest);
		GUI.EndScrollView();
		
		// Content height comes from the previous pass's y; at 10 rows, y ends at 350, so the
		// height is 250 and the list scrolls past its 175-unit view.
		scrollViewVector = GUI.BeginScrollView(new Rect(25,100,m_guixsize-50,175), scrollViewVector, new Rect(25,100,500*(m_guixsize/410),(y-100)));
		
		// Rows start at 100, and each Process method adds 25 per row through the ref argument.
		y = 100;
		
		if(m_msgmode == "Error")
		{
			ProcessDebugListOnScreen(MyDebug.m_EffList,m_objtypemsg,ref y);
		}
		else if(m_msgmode == "Warning")
		{
			ProcessDebugListOnScreen(MyDebug.m_WarnList,m_objtypemsg,ref y);	
		}
		else if(m_msgmode == "Info")
		{
			ProcessDebugListOnScreen(MyDebug.m_InfoList,m_objtypemsg,ref y);	
		}
		else if(m_msgmode == "All")
		{
			// With both filters set to "All", the global list is shown; with an area picked, only
			// that area's group from m_debugareaList is shown.
			if(m_objtypemsg == "All")
			{
				ProcessAllTypeOnScreen(ref y);
			}
			else
			{
				ProcessDebugInfoTabArea(m_objtypemsg, ref y);
			}	
		}
		GUI.EndScrollView();
		
		//Objname List
		lock(_locker)
		{
			// Area strip: each area gets a 100-unit button; clicking one sets the area filter and
			// clears the highlight.
			int numlog = MyDebug.m_areaname.Count;
			if(numlog > 0)
			{
				float initx = 0;
				Texture2D mtex ;
				scrollViewVector3 = GUI.BeginScrollView(new Rect(initx + 25,50,m_guixsize-50,50), scrollViewVector3, new Rect(initx + 25,50,numlog*100,25));
				for(int i=0;i<numlog;i++)
				{
					string tarea = MyDebug.m_areaname[i] ;
					
					if ( m_objtypemsg == tarea )
						GUI.color = Color.yellow;
					else
						GUI.color = Color.white;
					// Button x is (i - m_stindex)*100 + 25, so the third area (i = 2) sits at 225.
					if(GUI.Button(new Rect(((i-m_stindex)*100)+25,50,100,25), tarea))
					{
						m_objtypemsg = tarea;
						scrollViewVector = Vector2.zero;
						m_hilightIndex = -1;
					}
					
					// An error icon at +10 marks an area that has an error group, matched on the
					// group's first entry; warning groups get an icon at +25 below.
					int debuglistsize = MyDebug.m_EffList.Count;
					for(int debugindex = 0; debugindex < debuglistsize; debugindex++)
					{
						string debugarea = MyDebug.m_EffList[debugindex][0].m_area;
						if(debugarea == tarea)
						{
							mtex = m_texList[0];						
							GUI.color = Color.white;
							GUI.DrawTexture(new Rect(((i-m_stindex)*100)+35,50,15,15),mtex);
						}
					}
					
					debuglistsize = MyDebug.m_WarnList.Count;
					for(int debugindex = 0; debugindex < debuglistsize; debugindex++)
					{
						string debugarea = MyDebug.m_WarnList[debugindex][0].m_area;
						if(debugarea == tarea)
						{
							mtex = m_texList[2];						
							GUI.color = Color.white;
							GUI.DrawTexture(new Rect(((i-m_stindex)*100)+50,50,15,15),mtex);
						}
					}
				}
				GUI.EndScrollView();
			}
		}
	
		GUI.color = Color.white;
		//Mesage type buttons
		if(m_msgmode == "Error")
			GUI.color = Color.yellow;
		// Type buttons at x = 60*i + 12, e.g. 132 for "Warning"; the selected one is yellow, and a
		// click resets the list scroll and highlight.
		int fixednamesize = m_DebugNames.Count;
		for(int i=0;i<fixednamesize;i++)
		{
			GUI.color = Color.white;
			if(m_msgmode == m_DebugNames[i])
				GUI.color = Color.yellow;
			if(GUI.Button(new Rect(60*i+12,8,60,25), m_DebugNames[i]))
			{
				m_msgmode = m_DebugNames[i];
				scrollViewVector = Vector2.zero;
				m_hilightIndex = -1;
			}
		}
	}
	
	/// <summary>
	/// A left mouse event over the visible rows of the log list, not below them nor on its
	/// scrollbars. The list's coordinates are the window's plus the scroll position.
	/// </summary>
	bool ListRowClicked()
	{
		return e.button == 0 && e.isMouse
			&& e.mousePosition.y - scrollViewVector.y >= 100
			&& e.mousePosition.y - scrollViewVector.y < 275 - GUI.skin.horizontalScrollbar.fixedHeight
			&& e.mousePosition.x - scrollViewVector.x < m_guixsize - 25 - GUI.skin.verticalScrollbar.fixedWidth;
	}
	
	/// <summary>
	/// Draws every entry of MyDebug.m_globalDebugList as a 25-unit row with an icon for its type,
	/// advancing sty; an unknown type keeps the previous row's icon.
	/// </summary>
	void ProcessAllTypeOnScreen(ref float sty)
	{
		Texture2D mtex = m_texList[0];
		
		lock(_locker)
		{
			int datasize = MyDebug.m_globalDebugList.Count;
			for(int j=0;j<datasize;j++)
			{
				string tmsg =  MyDebug.m_globalDebugList[j].m_msg;
				GUI.color = Color.white;
				
				if(MyDebug.m_globalDebugList[j].m_type == "Error")
				{
					mtex = m_texList[0];	
				}
				else if(MyDebug.m_globalDebugList[j].m_type == "Warning")
				{
					mtex = m_texList[2];	
				}
				else if(MyDebug.m_globalDebugList[j].m_type == "Info")
				{
					mtex = m_texList[1];	
				}
				// Only rows whose top lies strictly between the scroll offset and 275 below it are
				// drawn, but every row still takes part in the click test.
				if(sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
				{
					GUI.Button(new Rect(25,sty,25,25),mtex);
				}	
				
				if(m_hilightIndex == j)
				{
					GUI.color = Color.yellow;
				}
				else
				{
					GUI.color = Color.white;
				}
				
				if(sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
				{
					GUI.Label(new Rect(50,sty,700,25), tmsg);
				}
				// The row test compares the click's list-space position with this row's 25-unit
				// band from x 50 to the window width.
				if(ListRowClicked())
				{
					m_mousepos = e.mousePosition;
					 if((m_mousepos.x >= 50) && (m_mousepos.x <= ((m_winRect.xMin+m_guixsize))) 
						 && (m_mousepos.y >= sty) && (m_mousepos.y <= ( sty + 25)))
					{
						
						dest = tmsg ;
						dest += MyDebug.m_globalDebugList[j].m_debugdest;
						scrollViewVector2 = Vector2.zero;
						m_hilightIndex = j;
					}
				}
				sty = sty + 25;
			}
		}
	}
	
	/// <summary>
	/// Shows the first group in m_debugareaList whose first entry has the given area, with the same
	/// row drawing and click handling as the global list.
	/// </summary>
	void ProcessDebugInfoTabArea(string area, ref float sty)
	{
		Texture2D mtex = m_texList[0];
		
		int listindex = -1;
		
		lock(_locker)
		{
			int size = MyDebug.m_debugareaList.Count;
			for(int i=0; i < size; i++)
			{
				string objname = MyDebug.m_debugareaList[i][0].m_area;
				if(objname == area)
				{
					listindex = i;
					break;
				}
			}
		
			// No matching group leaves sty at its start value, so the list shows nothing.
			if(listindex == -1)
				return;
				
			int datasize = MyDebug.m_debugareaList[listindex].Count;
			for(int j=0;j<datasize;j++)
			{
				string tmsg =  MyDebug.m_debugareaList[listindex][j].m_msg;
				GUI.color = Color.white;
				
				if(MyDebug.m_debugareaList[listindex][j].m_type == "Error")
				{
					mtex = m_texList[0];	
				}
				else if(MyDebug.m_debugareaList[listindex][j].m_type == "Warning")
				{
					mtex = m_texList[2];	
				}
				else if(MyDebug.m_debugareaList[listindex][j].m_type == "Info")
				{
					mtex = m_texList[1];	
				}
				if(sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
				{
					GUI.Button(new Rect(25,sty,25,25),mtex);
				}	
				
				// The highlight is the row index within this group, set by the click below.
				if(m_hilightIndex == j)
				{
					GUI.color = Color.yellow;
				}
				else
				{
					GUI.color = Color.white;
				}
				
				if(sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
				{
					GUI.Label(new Rect(50,sty,700,25), tmsg);
				}
				if(ListRowClicked())
				{
					m_mousepos = e.mousePosition;
					 if((m_mousepos.x >= 50) && (m_mousepos.x <= ((m_winRect.xMin+m_guixsize))) 
						 && (m_mousepos.y >= sty) && (m_mousepos.y <= ( sty + 25)))
					{
						
						dest = tmsg ;
						dest += MyDebug.m_debugareaList[listindex][j].m_debugdest;
						scrollViewVector2 = Vector2.zero;
						m_hilightIndex = j;
					}
				}
				sty = sty + 25;
			}
		}
	}
	
	/// <summary>
	/// Draws a list of groups of one message type: with areatype "All", every group's rows in
	/// order; otherwise, only the first group whose first entry has that area.
	/// </summary>
	void ProcessDebugListOnScreen(List<List<DebugInfo>> dlist, string areatype, ref float sty)
	{
		//[0]:Error [1]:Info [2]:Warning
		Texture2D mtex = m_texList[0];
		
		int len = dlist.Count;
		int listindex = -1;
		if(len > 0)
		{
			// The icon is chosen once from the first group's first entry, and every row uses it.
			if(dlist[0][0].m_type == "Error")
			{
				mtex = m_texList[0];	
			}
			else if(dlist[0][0].m_type == "Info")
			{
				mtex = m_texList[1];
			}
			else if(dlist[0][0].m_type == "Warning")
			{
				mtex = m_texList[2];
			}
		}
		
		if(areatype == "All")
		{
			lock(_locker)
			{
				int arrcnt = dlist.Count;
				for(int i=0; i < arrcnt; i++)
				{
					int datasize = dlist[i].Count;
					for(int j=0;j<datasize;j++)
					{
						string tmsg =  dlist[i][j].m_msg;
						GUI.color = Color.white;
						
						if(sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
						{
							GUI.Button(new Rect(25,sty,25,25),mtex);
						}	
						
						if(m_hilightIndex == j)
						{
							GUI.color = Color.yellow;
						}
						else
						{
							GUI.color = Color.white;
						}
						
						if(sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
						{
							GUI.Label(new Rect(50,sty,2500,25), tmsg);
						}
						if(ListRowClicked())
						{
							m_mousepos = e.mousePosition;
							 if((m_mousepos.x >= 50) && (m_mousepos.x <= ((m_winRect.xMin+m_guixsize))) 
								 && (m_mousepos.y >= sty) && (m_mousepos.y <= ( sty + 25)))
							{
								
								dest = tmsg ;
								dest += dlist[i][j].m_debugdest;
								scrollViewVector2 = Vector2.zero;
								m_hilightIndex = j;
							}
						}
						sty = sty + 25;
					}
				}
			}
		}
		else if(len != 0)
		{
			lock(_locker)
			{
				// The group search runs under its own lock; drawing then takes the lock again.
				for(int i=0; i < len; i++)
				{
					string objname = dlist[i][0].m_area;
					if(objname == areatype)
					{
						listindex = i;
						break;
					}
				}
			}
			
			if(listindex != -1)
			{
				int datasize = dlist[listindex].Count;
				lock(_locker)
				{
					// This branch draws every row without the visibility check used elsewhere.
					for(int j=0;j<datasize;j++)
					{
						string tmsg =  dlist[listindex][j].m_msg;
						GUI.color = Color.white;
						GUI.Button(new Rect(25,sty,25,25),mtex);
						
						if(m_hilightIndex == j)
						{
							GUI.color = Color.yellow;
						}
						else
						{
							GUI.color = Color.white;
						}
						
						GUI.Label(new Rect(50,sty,2500,25), tmsg);
						if(ListRowClicked())
						{
							m_mousepos = e.mousePosition;
							// In this class m_winRect stays at the origin, so the added x is 0.
							if((m_mousepos.x >= 50+m_winRect.x) && (m_mousepos.x <= ((m_winRect.xMin+m_guixsize))) 
								 && (m_mousepos.y >= sty) && (m_mousepos.y <= ( sty + 25)))
							{
								dest = tmsg ;
								dest += dlist[listindex][j].m_debugdest;
								m_hilightIndex = j;
								scrollViewVector2 = Vector2.zero;
							}
						}
						sty = sty + 25;
					}
				}
			}
		}
	}//ProcessDebugListOnScreen
}//class GUIDebugWindow
