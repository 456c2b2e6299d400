/*
 * Runs an in-game command console: four combo boxes (commands, recent commands, object categories,
 * object names) insert text into a multi-line text area, and pressing Enter extracts one command
 * line and passes it to CommandManager.ProcessCommand. Init must run first, because it creates the
 * ComboBox instances and the command, recent and object arrays that Activate indexes. On each GUI
 * pass, Activate consumes any combo selections, draws the text area, handles Enter, and then draws
 * the popup lists. m_cmd holds the whole transcript, commands and output together. prevcmd marks
 * where the last run ended, and countline sizes the scroll area. Recognised commands are kept
 * newest-first in RecentCombo and saved to RecentCmd.txt in the config data folder.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UIItem;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Animation;
using System.IO;


public class GUICommandWindow : Irrelevant.Assets.Scripts.GUIWindowBase.GUIWindowBase
{
    /// <summary>
    /// Captured from Event.current at the start of each Activate call and read later by the
    /// Enter-key handling.
    /// </summary>
    private Event e = null;
    /// <summary>
    /// Full contents of the text area, holding typed or inserted commands and the output lines
    /// appended after each run.
    /// </summary>
    private string m_cmd = string.Empty;
    public string msg = string.Empty;
    /// <summary>
    /// Snapshot of m_cmd taken after each run, or just before a command is inserted from a combo;
    /// text beyond its length counts as the new command when Enter is pressed at the end.
    /// </summary>
    private string prevcmd = string.Empty;

    /// <summary>
    /// Command names shown in the Commands combo; stays null if CommandManager.comList is empty
    /// during Init.
    /// </summary>
    private GUIContent[] myContents1;
    private GUIContent[] RecentCombo;
    private GUIContent[] ObjTypeCombo;
    private GUIContent[] ObjsCombo;
    private GUIStyle m_ListStyle;
    private GUIStyle m_BoxStyle;
    private GUIStyle m_ButtonStyle;
    /// <summary>
    /// Command line picked out for execution; it starts as null and is reset to empty after every
    /// Enter.
    /// </summary>
    private string curline { get; set; }
    
    private Vector2 txtscrollview = Vector2.zero;
    /// <summary>
    /// Set whenever text is inserted or a run finishes, so the next pass moves the caret to the end
    /// of the text.
    /// </summary>
    private bool movetxtcursor = false;
    /// <summary>
    /// Approximate number of transcript lines; each counts as 18 px in the scroll content and
    /// text-area heights.
    /// </summary>
    int countline = 0;
    GUISkin m_guiskin = null;
    

    /// <summary>
    /// Items grouped by m_infoType; each inner list is created holding one item, so its element 0
    /// always exists and defines the group's type.
    /// </summary>
    private List < List<msgWithType> > m_msgwTypeList = new List<List<msgWithType>>();

    /// <summary>
    /// Fixed index order: 0 commands, 1 recent, 2 types, 3 objects; Activate and DrawPopupList rely
    /// on this order.
    /// </summary>
    private ComboBox[] m_comboboxes = new ComboBox[4]; //command, recent, type, object


    /// <summary>
    /// Keeps at most one popup open: the lowest-index open combo wins and every other combo is
    /// closed; if none is open, nothing changes.
    /// </summary>
    private void CheckOpenOnlyOneCombo()
    {
        int openCombo = -1;
        for (int i = 0; i < 4; i++ )
        {
            if (m_comboboxes[i].isClickedComboButton)
            {
                openCombo = i;
                break;
            }
        }
        if (openCombo != -1)
        {
            for (int i = 0; i < 4; i++)
            {
                if (i != openCombo)
                {
                    m_comboboxes[i].isClickedComboButton = false;
                }
            }
        }   
    }


    //if ComboBox Rect overlap with Text Input area...
    private bool ComboOverlapText(ComboBox mPtr)
    {
        // Only an open, active combo can cover the text area; otherwise it never disables input.
        if (!mPtr.isClickedComboButton)
            return false;
        if (!mPtr.active)
            return false;

        // The popup is assumed to start just below the button (y + height), with a height capped
        // at 100. The text area is (25,160), sized 360 and 170 scaled by m_guixsize/410 and
        // m_guiysize/375. Overlap is any of these: the popup contains the text area's top-left
        // corner, the text area contains the popup's top-left, or the popup contains the text
        // area's top-right. With m_guixsize 410, the top-right corner is (385,160).
        bool overlap = false;
        float width = mPtr.m_width;
        float height = mPtr.m_height;
        if (height >= 100)
            height = 100;

        if (new Rect(mPtr.position.x, mPtr.position.y + height, width, height).Contains(new Vector2(25, 160)))
        {
            overlap = true;
        }

        if (new Rect(25, 160, 360 * (m_guixsize / 410), 170 * (m_guiysize / 375)).Contains(
                new Vector2(mPtr.position.x, mPtr.position.y +height)))
        {
            overlap = true;
        }
        
        if (new Rect(mPtr.position.x, mPtr.position.y + height, width, height).Contains(new Vector2(25 + 360 * (m_guixsize / 410), 160)))
        {
            overlap = true;
        }

        if (new Rect(25, 160, 360 * (m_guixsize / 410), 170 * (m_guiysize / 375)).Contains(
                new Vector2(mPtr.position.x, mPtr.position.y + height)))
        {
            overlap = true;
        }

        return overlap;
    }

    /// <summary>
    /// Appends the item to the first group whose type matches msgType, or else starts a new group.
    /// For example, two "Command" items end up in one inner list, and an "Info" item would open a
    /// second.
    /// </summary>
    void AddComboBoxItem(string msg, string msgType)
    {
        msgWithType temp = new msgWithType();
        temp.m_str = msg;
        temp.m_infoType = msgType;

        int count = m_msgwTypeList.Count;
        bool isNew = false;
        if (count == 0)
        {
            isNew = true; //create a list inside an item within the list
        }
        else
        {
            bool haveMatchType = false;
            for (int i = 0; i < count; i++)
            {
                // Safe to read element 0 because groups are never created empty.
                string tempType = m_msgwTypeList[i][0].m_infoType;
 
                if (tempType == msgType)
                {
                    //adding item to the list when
                    //either 'tempType' and 'msgType' is matched
                    m_msgwTypeList[i].Add(temp);
                    haveMatchType = true;
                    break;
                }
            }
            if (!haveMatchType)
                isNew = true;
        }

        if (isNew)
        {
            //creating a new list and adding it to the list
            List<msgWithType> newInternalList = new List<msgWithType>();

            newInternalList.Add(temp);

            m_msgwTypeList.Add(newInternalList);
        }

    }

    /// <summary>
    /// Returns the whole group whose first item has this type, or null when no group matches; Init
    /// checks for null.
    /// </summary>
    List<msgWithType> getListfromType(string msgtype)
    {
        int count = m_msgwTypeList.Count;
        for (int i = 0; i < count; i++)
        {
            if (m_msgwTypeList[i][0].m_infoType == msgtype)
            {
                return m_msgwTypeList[i];
            }
        }

        return null;
    }

    public void DrawPopupList()
    {

        // The skin and styles are fetched lazily from the FileBrowser component on the UIObjects
        // object. If that object is not found, the styles stay null and the lookup is tried again
        // on the next call.
        if (m_guiskin == null)
        {
            GameObject obj = GameObject.Find("UIObjects");
            if (obj != null)
            {
                FileBrowser filebrowser =
                obj.GetComponent("FileBrowser") as FileBrowser;
                m_guiskin = filebrowser.guiSkin;
                m_ButtonStyle = m_guiskin.GetStyle("popupButton");
                m_ListStyle = m_guiskin.GetStyle("popupList");
                m_BoxStyle = m_guiskin.GetStyle("popupBox");
            }
        }

        // The caption is drawn only while the combo is active, but List is still called for every
        // combo on every pass.
        if(m_comboboxes[0].active)
            GUI.Label(new Rect(25, 40, 125, 35), "Commands");
        m_comboboxes[0].List(new Rect(25, 60, 350, 35), new GUIContent (m_comboboxes[0].m_curLabel),myContents1, m_ButtonStyle, m_BoxStyle, m_ListStyle);

        
        if(m_comboboxes[1].active)
            GUI.Label(new Rect(25, 105, 150, 35), "RecentCommands");
        m_comboboxes[1].List(new Rect(25, 125, 350, 35), new GUIContent(m_comboboxes[1].m_curLabel), RecentCombo, m_ButtonStyle, m_BoxStyle, m_ListStyle);


        if (m_comboboxes[2].active)
            GUI.Label(new Rect(400, 40, 150, 35), "Types");
        m_comboboxes[2].List(new Rect(400, 60, 290, 35), new GUIContent(m_comboboxes[2].m_curLabel),ObjTypeCombo, m_ButtonStyle, m_BoxStyle, m_ListStyle);

        if (m_comboboxes[3].active)
            GUI.Label(new Rect(400, 105, 150, 35), "Objects");
        m_comboboxes[3].List(new Rect(400, 125, 290, 35), new GUIContent(m_comboboxes[3].m_curLabel), ObjsCombo, m_ButtonStyle, m_BoxStyle, m_ListStyle);

        
        // Runs after all four lists are drawn, so a popup opened during this pass closes any other
        // open popup.
        CheckOpenOnlyOneCombo();

    }

    private void CheckCollision()
    {
        // Returns early while the first combo's x position is still 0.
        if (m_comboboxes[0].position.x == 0)
            return;
        int length = m_comboboxes.Length;
        // For each open combo, any later-index combo whose top-left falls inside the open combo's
        // width and height box is deactivated and closed. For example, with combo 0 at (25,60) and
        // m_height 100, combo 1 at (25,125) falls inside and is hidden. Only higher indexes are
        // tested, so a lower combo can hide a higher one but not the reverse.
        for (int i = 0; i < length; i++)
        {
            if (m_comboboxes[i].isClickedComboButton)
            {
                for (int j = i+1; j < length; j++)
                {
                    if(m_comboboxes[j].position.x  <= m_comboboxes[i].position.x + m_comboboxes[i].m_width  &&
                        m_comboboxes[j].position.x >= m_comboboxes[i].position.x &&
                          m_comboboxes[j].position.y <= m_comboboxes[i].position.y + m_comboboxes[i].m_height  &&
                            m_comboboxes[j].position.y >= m_comboboxes[i].position.y)
                    {
                        m_comboboxes[j].active = false;
                        m_comboboxes[j].isClickedComboButton = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the position in text of the first command name, in myContents1 order, that occurs
    /// anywhere in it, not the earliest occurrence; it returns -1 when none occurs. A command with
    /// an empty name would match at 0.
    /// </summary>
    int CheckmatchCmdName(string text)
    {
        int length = myContents1.Length;
        for (int i = 0; i < length; i++)
        {
            string str = myContents1[i].text;
            int pos = -1;
            pos = text.IndexOf(str);
            if (pos != -1)
            {
                return pos;
            }
        }
        return -1;
    }



    void SearchForMatch(int curpos)
    {
        int pos = -1;
        // The buffer has the same length as the prefix m_cmd[0..curpos). It is filled from the
        // right one character at a time, so the unfilled leading slots stay '\0' and a match
        // position in it is used directly as an index into m_cmd.
        char[] temp = new char[curpos];
        string str = string.Empty;
        for (int i = 0; i < temp.Length; i++)
        {
            temp[i] = '\0';
        }
        // Grows the tail leftward until it contains a command name. For example, with m_cmd
        // "help\nspawn x" and curpos 12, the search stops once "spawn" is included at 5, and
        // curline becomes "spawn x". If nothing matches, curline is left unchanged.
        for (int i = curpos - 1; i >= 0; i--)
        {
            temp[i] = m_cmd[i];
            str = new string(temp);
            pos = CheckmatchCmdName(str);

            if (pos != -1)
            {
                break;
            }

        }

        if (pos != -1)
        {
            curline = m_cmd.Substring(pos);
        }

    }

    public override void Activate()
    {
        // Stored so the key test below sees the event of this GUI pass.
        e = Event.current;

        // The category list is built on the first Activate call rather than in Init.
        if (ObjTypeCombo == null)
        {
            LoadUnitTypestoCombo();
        }

        CheckCollision();
        // A picked command is appended on its own line with a trailing space. prevcmd is saved
        // first, so Enter at the end runs just the inserted text. For example, from "" picking
        // "help" gives m_cmd "help " with prevcmd "".
        if (m_comboboxes[0].selectedItemIndex != -1)
        {
            if (myContents1[m_comboboxes[0].selectedItemIndex].text != string.Empty)
            {
                prevcmd = m_cmd;
                string space = " ";
                string newline = "\n";
                
                if(m_cmd.Length == 0) {newline = string.Empty;}

                m_cmd = m_cmd + newline + myContents1[m_comboboxes[0].selectedItemIndex].text + space;
            }
            m_comboboxes[0].m_curLabel = myContents1[m_comboboxes[0].selectedItemIndex].text;
            // Resetting to -1 consumes the selection, so it is inserted only once.
            m_comboboxes[0].selectedItemIndex = -1;
            movetxtcursor = true;
            countline++;
        }

        
        if (m_comboboxes[1].selectedItemIndex != -1)
        {
            if (RecentCombo[m_comboboxes[1].selectedItemIndex].text != string.Empty)
            {
                prevcmd = m_cmd;
                string space = " ";
                string newline = "\n";

                if (m_cmd.Length == 0) { newline = string.Empty; }

                m_cmd = m_cmd + newline + RecentCombo[m_comboboxes[1].selectedItemIndex].text + space;
            }
            m_comboboxes[1].m_curLabel = RecentCombo[m_comboboxes[1].selectedItemIndex].text;
            m_comboboxes[1].selectedItemIndex = -1;
            movetxtcursor = true;
            countline++;
        }

        // Picking a category rebuilds the Objects list; nothing is inserted into the text.
        if (m_comboboxes[2].selectedItemIndex != -1)
        {
            FetchEntriesForType(ObjTypeCombo[m_comboboxes[2].selectedItemIndex].text);
            m_comboboxes[2].m_curLabel = ObjTypeCombo[m_comboboxes[2].selectedItemIndex].text;
            m_comboboxes[2].selectedItemIndex = -1;
            movetxtcursor = true;
        }
        if (m_comboboxes[3].selectedItemIndex != -1)
        {
            // An object name is appended on the current line with a trailing space, without
            // touching prevcmd or countline, so it joins the command being built.
            if (ObjsCombo[m_comboboxes[3].selectedItemIndex].text != string.Empty)
            {
                m_cmd = m_cmd + ObjsCombo[m_comboboxes[3].selectedItemIndex].text + " ";
            }
            m_comboboxes[3].m_curLabel = ObjsCombo[m_comboboxes[3].selectedItemIndex].text;
            m_comboboxes[3].selectedItemIndex = -1;
            movetxtcursor = true;
        }


        //check to see whether combo is overlapping the text area
        if (ComboOverlapText(m_comboboxes[0]) || ComboOverlapText(m_comboboxes[1])
                || ComboOverlapText(m_comboboxes[2])
                    || ComboOverlapText(m_comboboxes[3]))
        {
            GUI.enabled = false;
        }

        // The content height grows with countline: with countline 3, it is (3+2)*18 = 90 px.
        txtscrollview = GUI.BeginScrollView(new Rect(25, 160, 360 * 
        (m_guixsize / 410) + 38 , 170 * (m_guiysize / 375)), txtscrollview,
                    new Rect(25, 160, 50, (countline+2)*18));

        GUI.SetNextControlName("CommandTextArea");

        // The text area height also grows by 18 px per counted line, scaled by m_guiysize/375.
        m_cmd = GUI.TextArea(new Rect(25, 160, 365 * (m_guixsize / 410) + 28 , 
        (170 + countline * 18) * (m_guiysize / 375)), m_cmd);
    

        GUI.EndScrollView();

        //if any of Command/Recent/Types/Objects are clicked,
        //moving text cursor at the end.
        if (movetxtcursor)
        {
            TextEditor editor =
                   (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (editor != null)
            {
                editor.MoveTextEnd();
            }
            movetxtcursor = false;
        }
        



        // Turned back on after the text area, so only the text area is disabled while a popup
        // overlaps it.
        GUI.enabled = true;

        // Clear also empties CommandManager.m_msg2 and resets prevcmd and countline, so the next
        // Enter treats the whole text as new.
        if (GUI.Button(new Rect(255 * (m_guixsize / 410), 330 * (m_guiysize / 375),
        100 * (m_guixsize / 410), 30 * (m_guiysize / 375)), "Clear"))
        {
            m_cmd = string.Empty;
            msg = string.Empty;
            prevcmd = string.Empty;
            CommandManager.m_msg2 = string.Empty;
            curline = string.Empty;
            countline = 0;
        }
        

        if (e.isKey)
        {
            // Handles Return or key code 271.
            if (e.keyCode == KeyCode.Return || ((int)e.keyCode == 271))
            {
                TextEditor editor =
                    (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                // The selection position is read before the caret is moved to the end, so it still
                // shows where Enter was pressed.
                int prevSelectPos = editor.selectPos;
                if (editor != null)
                {
                    editor.MoveTextEnd();
                }
                // Enter at the end of the text runs what was typed since the last run (the text
                // after prevcmd), with one trailing space or newline removed. If prevcmd is empty
                // or not shorter than m_cmd, the whole text is used instead, and an empty m_cmd
                // leaves curline empty.
                if(prevSelectPos == m_cmd.Length )
                {
                    if ((prevcmd.Length < m_cmd.Length) && (prevcmd.Length > 0))
                    {
                        curline = m_cmd.Substring(prevcmd.Length);
                        if (curline[curline.Length - 1] == ' ' || curline[curline.Length - 1] == '\n')
                        {
                            curline = curline.Substring(0, curline.Length - 1);
                        }

                        if (curline.Length > 0 && curline[0] == '\n')
                        {
                            curline = curline.Substring(1);
                        }
                    }
                    else
                    {
                        curline = m_cmd;
                        if (curline.Length > 0 && (curline[curline.Length - 1] == '\n' ||
                            curline[curline.Length - 1] == ' '))
                        {
                            curline = curline.Substring(0, curline.Length - 1);
                        }
                    }
                }
                else
                {
                    // Enter was pressed inside the text, not at the end. The last character is
                    // dropped, then the nearest command name before the caret is found, and only
                    // its first line is kept. For example, with "spawn x\nOK" and the caret at 7,
                    // curline becomes "spawn x".
                    m_cmd = m_cmd.Substring(0, m_cmd.Length - 1);
                    SearchForMatch(prevSelectPos);
                    if (curline == null)
                    {
                        curline = string.Empty;
                    }
                    
                    string[] curlines = curline.Split('\n');
            
                    if (curlines.Length > 0)
                    {
                        curline = curlines[0];
                    }
                }
                
                // Leading spaces are stripped; a line made only of spaces is left as it is.
                int count = curline.Length;
                int startpos = -1;
                for (int i = 0; i < count; i++)
                {
                    if (curline[i] != ' ')
                    {
                        startpos = i;
                        break;
                    }
                }

                if (startpos != -1)
                {
                    curline = curline.Substring(startpos);
                }

                bool isCommand = false;
                // The returned flag decides whether the line is recorded in the recent list.
                isCommand = CommandManager.ProcessCommand(curline);

                //Recent Comboboex update
                if (isCommand)
                {
                    // Normalizes the spacing by dropping the empty pieces between repeated spaces,
                    // so "spawn  x" becomes "spawn x " with one trailing space.
                    string[] tempcmds = curline.Split(' ');
                    int length = tempcmds.Length;
                    curline = string.Empty;
                    for (int i = 0; i < length; i++)
                    {
                        if (tempcmds[i].Length >= 1)
                        {
                            curline = curline + tempcmds[i].Trim() + " ";
                        }
                    }
                    UpdateRecentComboBox(curline);
                    //write all items in RecentComboBox to "RecentCmd.txt";
                    WriteRecentCommand();
                }


                // When Enter was pressed mid-text, a newline is added at the end before the output
                // lines.
                if (prevSelectPos != m_cmd.Length)
                {
                    m_cmd += "\n";
                }
                // The main message is appended only for a line that is non-empty and does not
                // start with a space; countline then grows by 2 for the command and message lines.
                if (curline.Length > 0 && curline[0] != ' ')
                {
                    m_cmd = m_cmd + CommandManager.m_msg + "\n";
                }
                countline+=2;
                curline = string.Empty;
                // Extra multi-line output is appended, and countline grows by its number of lines;
                // the static buffer is then cleared so it is shown only once.
                if (CommandManager.m_msg2 != string.Empty)
                {
                    m_cmd = m_cmd + CommandManager.m_msg2 + "\n";
                    string[] chances = CommandManager.m_msg2.Split('\n');
                    countline = countline + chances.Length ;
                }
                CommandManager.m_msg2 = string.Empty;

                // Everything up to here counts as consumed, so the next run starts after this
                // output.
                prevcmd = m_cmd;
                
                movetxtcursor = true;
                txtscrollview.y = editor.graphicalCursorPos.y;
                

            }
        }

        // The popups are drawn after the text area so their open lists render over it; collision
        // is checked again with this pass's positions.
        DrawPopupList();
        CheckCollision();
    }



    /// <summary>
    /// Maps a category name from LoadUnitTypestoCombo to a sorted list of names from the game's
    /// registries. An unrecognised name gives an empty Objects list.
    /// </summary>
    private void FetchEntriesForType(string entryType)
    {
        List<string> myTypes = new List<string>();

        if (entryType == "SettlementTypes")
        {
            foreach (string name in SettlementDescription.Models.Keys)
            {
                myTypes.Add(name);
            }
        }
        else if (entryType == "Players")
        {
            foreach (Player player in Player.Players)
            {
                myTypes.Add(player.Faction.FullName);
            }
        }
        else if (entryType == "BuildingTypes")
        {
            // BuildingTypes and ExternalBuildingTypes split the same registry by InSettlement.
            foreach (BuildingType type in BuildingType.Types.Values)
            {
                if (type.InSettlement)
                {
                    myTypes.Add(type.ID);            
                }
            }
        }
        else if (entryType == "ExternalBuildingTypes")
        {
            foreach (BuildingType type in BuildingType.Types.Values)
            {
                if (!type.InSettlement)
                {
                    myTypes.Add(type.ID);
                }
            }
        }
        else if (entryType == "UnitTypes")
        {
            foreach (string name in UnitType.Types.Keys)
            {
                myTypes.Add(name);
            }
        }
        else if (entryType == "SoldierModels")
        {
            foreach (string name in SoldierModel.Models.Keys)
            {
                myTypes.Add(name);
            }
        }
        else if (entryType == "Actions")
        {
            // Lists the first 54 values of AnimSet.AnimAction by ordinal, using their enum names.
            for (int i = 0; i < 54; i++)
            {
                AnimSet.AnimAction type = (AnimSet.AnimAction)i;
                myTypes.Add(type.ToString());
            }
            
        }
        else if (entryType == "Animations")
        {
            foreach (AnimSet set in AnimSet.animSets.Values)
            {
                foreach (CoreAnimation anim in set.Animations)
                {
                    // Animation names are shared across sets, so null entries are skipped and
                    // duplicates are added only once.
                    if (anim == null)
                        continue;
                    
                    string animName = anim.Name;
                    if (!myTypes.Contains(animName))
                        myTypes.Add(animName);
                }
            }
        }
        else if (entryType == "Technology")
        {
            foreach (Technology tech in Technology.Items)
            {
                myTypes.Add(tech.ID);
            }
        }

        else if (entryType == "Edicts")
        {
            foreach (Edict edict in Edict.Edicts)
            {
                myTypes.Add(edict.ID);
            }
        }

        else if (entryType == "Random Events")
        {
            foreach (RandomEvent ev in RandomEvent.Events)
            {
                myTypes.Add(ev.ID);
            }
        }

        else if (entryType == "Encounters")
        {
            foreach (MapEncounter enc in MapEncounter.Encounters)
            {
                myTypes.Add(enc.ID);
            }
        }
        else if (entryType == "Achievements")
        {
            foreach (Achievement ach in Achievement.Achievements)
            {
                myTypes.Add(ach.ID);
            }
        }



        myTypes.Sort();

        int count = myTypes.Count;
        ObjsCombo = new GUIContent[count];
        for (int i = 0; i < count; i++)
        {
            ObjsCombo[i] = new GUIContent(myTypes[i]);
        }
    }

    void InsertNewContent(GUIContent[] conList, string str)
    {
        // Copies the current entries, reading them from conList, which must be at least as long as
        // RecentCombo; null slots get placeholder text. It then rebuilds RecentCombo one longer
        // with str at index 0. For example, ["a","b"] plus "c" becomes ["c","a","b"]. There is no
        // size cap.
        GUIContent[] temp = new GUIContent[RecentCombo.Length];
        for (int i = 0; i < temp.Length; i++)
        {
            temp[i] = new GUIContent();
            if (conList[i] == null)
            {
                conList[i] = new GUIContent();
                conList[i].text = "FIXED UP NULL";
            }
            temp[i].text = conList[i].text;
        }

        RecentCombo = new GUIContent[RecentCombo.Length + 1];
        for (int i = 0; i < temp.Length; i++)
        {
            RecentCombo[i + 1] = new GUIContent();
            RecentCombo[i + 1].text = temp[i].text;
        }

        RecentCombo[0] = new GUIContent();
        RecentCombo[0].text = str;

    }


    void RemoveContent(GUIContent[] conList, int index)
    {
        // Rebuilds RecentCombo one shorter without the entry at index. Every entry whose text
        // equals that entry is skipped, and copying stops once the new array is full. For example,
        // removing index 1 from ["c","a","b"] gives ["c","b"].
        GUIContent[] temp = new GUIContent[RecentCombo.Length];
        for (int i = 0; i < temp.Length; i++)
        {
            temp[i] = new GUIContent();
            if (RecentCombo[i] == null)
            {
                RecentCombo[i] = new GUIContent();
                RecentCombo[i].text = "FIXED UP NULL";
            }

            temp[i].text = RecentCombo[i].text;
        }

        RecentCombo = new GUIContent[RecentCombo.Length-1];

        int count = 0;
        for (int i = 0; i < temp.Length; i++)
        {
            if (temp[i].text != temp[index].text)
            {
                RecentCombo[count] = new GUIContent();
                RecentCombo[count++].text = temp[i].text;
                if (count == RecentCombo.Length)
                    break;
            }
        }
    }


    private void WriteRecentCommand()
    {
        // Overwrites RecentCmd.txt with one entry per line, newest first, since index 0 holds the
        // latest command.
        string path = PathConfigManager.ConfigDataFolder;
        path = System.IO.Path.Combine(path, "RecentCmd.txt");
        StreamWriter file = File.CreateText(path);
        int length = RecentCombo.Length;
        for (int i = 0; i < length; i++)
        {
            file.WriteLine(RecentCombo[i].text);
        }
        file.Close();
    }

    private void LoadRecentCommand()
    {
        string path = PathConfigManager.ConfigDataFolder;
        path = System.IO.Path.Combine(path, "RecentCmd.txt");
        
        // If the file is missing, RecentCombo is left as it was; in Init it is then null and
        // replaced by a placeholder.
        if (!File.Exists(path))
        {
            Debug.LogWarning("Can't find Recenet Command Path " + path);
            return;
        }

        StreamReader file = new StreamReader(path);

        List<string> temp = new List<string>();
        while (! file.EndOfStream)
        {
            string line = file.ReadLine();
            // Lines of two characters or fewer are dropped, which also drops blank lines.
            if (line.Length > 2)
            {
                temp.Add(line);
            }
        }

        RecentCombo = new GUIContent[temp.Count];
        for (int i = 0; i < RecentCombo.Length; i++)
        {
            RecentCombo[i] = new GUIContent();
            RecentCombo[i].text = temp[i];
        }
        file.Close();
    }

  

    void UpdateRecentComboBox(string cmd)
    {
        int length = RecentCombo.Length;

        // A lone empty placeholder is replaced outright rather than kept behind the new entry.
        if (length == 1 && RecentCombo[0].text == string.Empty)
        {
            RecentCombo = new GUIContent[1];
            RecentCombo[0] = new GUIContent();
            RecentCombo[0].text = cmd;
            return;
        }

        // The first existing entry whose text is contained in cmd, not only one equal to it, is
        // removed before cmd is put at the front. For example, recent ["spawn "] with cmd "spawn x
        // " becomes ["spawn x "].
        for (int i = 0; i < length; i++)
        {
            string curItem = RecentCombo[i].text;
            
            if (curItem != string.Empty)
            {
                if (cmd.Contains(curItem))
                {
                    RemoveContent(RecentCombo, i);
                    break;
                }
            }
        }
        InsertNewContent(RecentCombo, cmd);

    }

    public override void Init()
    {
        //Note: 
        //Unity UI has some weird system. This happens to the items that are added in the 
        //Popup list, which belongs to ComboBox class. I know it is written in a very manual
        //way, but if you don't do this, the clicking events of selecting an item are not
        //functioning. (It seems that they overleapped with each other...)

        //Commands Combo..
        int comListCount = CommandManager.comList.Count;
        // Command names are grouped by type and then copied into myContents1 in comList order.
        for (int i = 0; i < comListCount; i++)
        {
            string comName = CommandManager.comList[i].comname;
            AddComboBoxItem(comName, "Command");
        }
        List<msgWithType> listInUse = getListfromType("Command");
        if (listInUse != null)
        {
            myContents1 = new GUIContent[listInUse.Count];
            for (int i = 0; i < myContents1.Length; i++)
            {
                myContents1[i] = new GUIContent();
                myContents1[i].text = listInUse[i].m_str;
            }
        }

        LoadRecentCommand();
        
        // When there is no usable file, a single empty entry keeps RecentCombo non-null for
        // indexing and for UpdateRecentComboBox.
        bool needCreate = false;
        //Recent Cmds..
        if (RecentCombo == null)
            needCreate = true;
        else
        {
            if (RecentCombo.Length == 0)
                needCreate = true;
        }
        
        if (needCreate)
        {
            RecentCombo = new GUIContent[1];
            RecentCombo[0] = new GUIContent();
            RecentCombo[0].text = string.Empty;
        }

        
        //Objects Combo..
        ObjsCombo = new GUIContent[1];
        ObjsCombo[0] = new GUIContent();
        ObjsCombo[0].text = string.Empty;
        
        // The combos are created here, so Activate and DrawPopupList must not run before Init.
        for (int i = 0; i < 4; i++ )
        {
            m_comboboxes[i] = new ComboBox();
        }

        m_comboboxes[0].m_curLabel = "Commands";
        m_comboboxes[1].m_curLabel = "Recent Cmds";
        m_comboboxes[2].m_curLabel = "Types";
        m_comboboxes[3].m_curLabel = "Objects";
    }

    private void LoadUnitTypestoCombo()
    {
        // Thirteen categories in alphabetical order; each text must equal a name tested in
        // FetchEntriesForType for its Objects list to fill.
        ObjTypeCombo = new GUIContent[13];
        for (int i = 0; i < ObjTypeCombo.Length; i++ )
        {
            ObjTypeCombo[i] = new GUIContent();
        }
        int k = 0;
        ObjTypeCombo[k++].text = "Achievements";
        ObjTypeCombo[k++].text = "Actions";
        ObjTypeCombo[k++].text = "Animations";
        ObjTypeCombo[k++].text = "BuildingTypes";
        ObjTypeCombo[k++].text = "Edicts";
        ObjTypeCombo[k++].text = "Encounters";
        ObjTypeCombo[k++].text = "ExternalBuildingTypes";
        ObjTypeCombo[k++].text = "Players";
        ObjTypeCombo[k++].text = "Random Events";
        ObjTypeCombo[k++].text = "SettlementTypes";
        ObjTypeCombo[k++].text = "SoldierModels";
        ObjTypeCombo[k++].text = "Technology";
        ObjTypeCombo[k++].text = "UnitTypes";
    }
}
