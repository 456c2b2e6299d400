/*
 * Runs a single modal file picker for loading or saving, built from a prefab panel and a pool of
 * row objects. OpenForLoad or OpenForSave records the folder, extension and callback, and
 * OpenPanel lists the matching files as rows laid out at a fixed step below a marker position. In
 * save mode an editable row carrying the suggested name is pinned at the top and preselected, and
 * sorting never moves it. Each way of closing the panel (action button, double-click, submit,
 * close button or Escape) releases the rows back to the pool and closes the panel before the
 * callback runs, passing a file name or null.
 */
using System.Collections.Generic;

using UnityEngine;
using System;
using System.IO;

using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
    public static class FileSelectionPanel
    {
        // Data Members
        private static bool        initialized;            // False if not initialized

        /// <summary>
        /// Guards ClosePanel so that the modal handler pop and undim happen only once, and stops a
        /// second Open call from rebuilding the list while the panel is showing.
        /// </summary>
        private static bool        open;                   // True if the panel is open
        /// <summary>
        /// Rows in display order; when present, the editable save row is always at index 0.
        /// </summary>
        private static List<FileItem> fileItems = new List<FileItem>();
        /// <summary>
        /// The row that the action and delete buttons act on, or null when no row is selected.
        /// </summary>
        private static FileItem selectedFileItem;

        // Panel Components
        private static GameObject mainPanel;                     // Root of the file selection panel
        /// <summary>
        /// Parent of every row object; its UIScrollView is reset whenever the rows are rebuilt or
        /// reordered.
        /// </summary>
        private static GameObject scrollPanel;

        private static UIButton actionButton;
        private static UIButton closeButton;
        private static UIButton deleteButton;
        private static UIButton sortByNameButton;
        private static UIButton sortByDateButton;
        private static UILabel panelTitleLabel;

        /// <summary>
        /// Newest-first date order is the default; the setting persists between openings because
        /// the class is static.
        /// </summary>
        private static bool sortByDate = true;

        /// <summary>
        /// Local position of the first row; row i sits at itemInitialPos + i * itemOffset.
        /// </summary>
        private static Vector3 itemInitialPos;
        private static Vector3 itemOffset;

        /// <summary>
        /// Folder searched for files and used again to build the full path when deleting.
        /// </summary>
        private static string currentFolder;
        /// <summary>
        /// Built as "*." + extension, so the extension is expected without its leading dot.
        /// </summary>
        private static string currentSearchPattern;
        private static string currentExtension;

        public delegate void FileSelectedDelegate(string fileName);

        /// <summary>
        /// Receives the chosen file name with the extension applied, or null on cancel; it is
        /// called after the panel has closed.
        /// </summary>
        private static FileSelectedDelegate FileSelectionHandler;

        //////////////////////////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////////////////////////
        //public functions

        public static void OpenForLoad(string folder, string extension, FileSelectedDelegate callBack)
        {
            // Initialization is lazy, so the prefab is only loaded on first use.
            if (!initialized)
                Initialize();

            // These are updated even when the panel is already open, which swaps the target folder
            // and callback without rebuilding the visible list.
            currentFolder = folder;
            currentExtension = extension;
            currentSearchPattern = "*." + extension;
            FileSelectionHandler = callBack;

            if (!open)
            {
                panelTitleLabel.text = TextManager.Translate("UI Load Game");
                UILabel loadLbl = ObjectHelper.GetComponentInChild<UILabel>(actionButton.gameObject, "Label Load", false);
                loadLbl.text = TextManager.Translate("UI Load File");
                // A null name means no editable row is created, so in load mode only existing
                // files are listed.
                OpenPanel(null) ;
            }
        }

        public static void OpenForSave(string folder, string extension, FileSelectedDelegate callBack, string suggestedNewName)
        {
            if (!initialized)
                Initialize();

            currentFolder = folder;
            currentExtension = extension;
            currentSearchPattern = "*." + extension;
            FileSelectionHandler = callBack;

            if (!open)
            {
                panelTitleLabel.text = TextManager.Translate("UI Save Game");
                UILabel loadLbl = ObjectHelper.GetComponentInChild<UILabel>(actionButton.gameObject, "Label Load", false);
                loadLbl.text = TextManager.Translate("UI Save File");
                // A non-null suggestedNewName becomes the editable row at the top of the list, and
                // it starts selected.
                OpenPanel(suggestedNewName);
            }
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////////////////////////
        // private functions

        private static void Initialize()
        {
            // Order matters: FindComponents searches inside mainPanel, and TranslateText and
            // AddEventHandlers use the buttons that FindComponents finds.
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();

            // The row template must be loaded before FileItem.Allocate is first called in
            // CreateItemList.
            FileItem.LoadTemplate();

            initialized = true;
        }

        private static void LoadPrefabPanels()
        {
            // Load and setup the panel
            string panelFile = "UI/Panels/UI_Load_Save/Panel_Load_Save";
            mainPanel = CreateHUD.LoadAndAttachPanel(panelFile, CreateHUD.anchor_CC);
        }

        ///<summary>
        /// Find any controls that require references in script
        ///</summary>
        private static void FindComponents()
        {
            scrollPanel = ObjectHelper.GetChildByName(mainPanel, "Scroll View", true);

            actionButton = ObjectHelper.GetComponentInChild<UIButton>(mainPanel, "Image Button LoadSave", true);
            deleteButton = ObjectHelper.GetComponentInChild<UIButton>(mainPanel, "Image Button Delete", true);
            closeButton = ObjectHelper.GetComponentInChild<UIButton>(mainPanel, "Button Exit", true);
            sortByNameButton = ObjectHelper.GetComponentInChild<UIButton>(mainPanel, "Button Sortby Name", true);
            sortByDateButton = ObjectHelper.GetComponentInChild<UIButton>(mainPanel, "Button Sortby Date", true);
            panelTitleLabel = ObjectHelper.GetComponentInChild<UILabel>(mainPanel, "Label Title", true);

            // Two marker sprites in the prefab set the row layout: the first gives the start
            // position and their difference gives the step. For example, markers at y=100 and y=60
            // give a step of -40, so the third row sits at y=20.
            GameObject itemPosition1 = ObjectHelper.GetChildByName(scrollPanel.gameObject, "SplicedSprite_ButtonPosition1", true);
            GameObject itemPosition2 = ObjectHelper.GetChildByName(scrollPanel.gameObject, "SplicedSprite_ButtonPosition2", true);
            itemInitialPos = itemPosition1.transform.localPosition;
            itemOffset = itemPosition2.transform.localPosition - itemInitialPos;

            // The markers are only layout references, so they are hidden once they have been
            // measured.
            itemPosition1.SetActive(false);
            itemPosition2.SetActive(false);
        }

        ///<summary>
        /// Translate all text
        ///</summary>
        private static void TranslateText()
        {
            // The sort labels are looked up on the button objects themselves, while the delete
            // label is a named child of its button.
            UILabel SortByButtonName = sortByNameButton.GetComponent<UILabel>();
            SortByButtonName.text = TextManager.Translate("UI Sort By Name");

            UILabel SortByButtonDate = sortByDateButton.GetComponent<UILabel>();
            SortByButtonDate.text = TextManager.Translate("UI Sort By Date");

            UILabel deleteLbl = ObjectHelper.GetComponentInChild<UILabel>(deleteButton.gameObject, "Label Delete", false);
            deleteLbl.text = TextManager.Translate("UI Delete File");
        }

        ///<summary>
        /// Add event handler callbacks
        ///</summary>
        private static void AddEventHandlers()
        {
            EventListenerEx.Get(actionButton.gameObject).onClick += ActionButtonHandler;
            EventListenerEx.Get(closeButton.gameObject).onClick += CloseButtonHandler;
            EventListenerEx.Get(deleteButton.gameObject).onClick += DeleteButtonHandler;
            EventListenerEx.Get(sortByDateButton.gameObject).onClick += SortByDateHandler;
            EventListenerEx.Get(sortByNameButton.gameObject).onClick += SortByNameHandler;
        }

        ///<summary>
        /// Save file panel Action Button clicked
        ///</summary>
        private static void ActionButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");

            // The name is read before ClearFileItems, because Release returns the row to the
            // shared pool where a later Allocate can overwrite it. With no selection the callback
            // receives null, the same as a cancel.
            string sFile = selectedFileItem != null ? selectedFileItem.GetFileNameWithExtension() : null;

            ClearFileItems();
            ClosePanel();

            // The callback runs after ClosePanel has reset open, so it can immediately call
            // OpenForLoad or OpenForSave again.
            FileSelectionHandler(sFile);
        }

        ///<summary>
        /// Close button clicked
        ///</summary>
        private static void CloseButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("Cancel");
            CloseCancel();
        }

        ///<summary>
        /// Delete button clicked
        ///</summary>
        public static void DeleteButtonHandler(GameObject go)
        {
            // Does nothing when no row is selected; Sound2D only plays once there is something to
            // act on.
            if (selectedFileItem == null)
                return;

            Sound2D.PlayUI("DefaultButton");
            
            // Delete the file
            string filename = selectedFileItem.GetFileNameWithExtension();
            string filepath = Path.Combine(currentFolder, filename);
            // A selected name with no file on disk, such as a new save name not yet written,
            // leaves the list untouched.
            if (!File.Exists(filepath))
                return;

            File.Delete(filepath);

            // Remove the item from the list, and re-position (shuffle-down) the remainder
            int index = fileItems.IndexOf(selectedFileItem);
            // The row is removed from the list before it is released, so later indices shift down
            // by one. The loop below then moves each of those rows up by one step to close the
            // gap.
            fileItems.RemoveAt(index);
            FileItem.Release(selectedFileItem);
            selectedFileItem = null;

            // For example, deleting index 1 of 4 moves the old rows 2 and 3 into slots 1 and 2 by
            // subtracting itemOffset from each.
            for (int i = index; i < fileItems.Count; ++i)
            {
                Transform trans = fileItems[i].gameObject.transform;
                Vector3 pos = trans.localPosition;
                pos -= itemOffset;
                trans.localPosition = pos;
            }

            // if we got to the top of the list, we need to explicitly reset the scrollbar back to the top
            if (index == 0)
                scrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        ///<summary>
        /// Callback for clicking on the Sort by Date button
        ///</summary>
        public static void SortByDateHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            // Each sort handler re-sorts the rows, places them again from the first slot, and
            // scrolls back to the top.
            sortByDate = true;
            SortFileItems();
            ResetFileItemPositions();
            scrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        ///<summary>
        /// Callback for clicking on the Sort by Name button
        ///</summary>
        public static void SortByNameHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            sortByDate = false;
            SortFileItems();
            ResetFileItemPositions();
            scrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        private static void FileSelected(FileItem fi)
        {
            // Passing null clears the selection. Setting the same row again is skipped, so its
            // border is not toggled.
            if (selectedFileItem != fi)
            {
                if (selectedFileItem != null)
                    selectedFileItem.IsSelected = false;

                selectedFileItem = fi;

                if (selectedFileItem != null)
                    selectedFileItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Shared exit path for a double-click and for a submit in the editable field; it follows
        /// the same read-name, clear, close, callback order as ActionButtonHandler.
        /// </summary>
        private static void ReturnFile(FileItem fi)
        {
            string fileName = fi.GetFileNameWithExtension();
            ClearFileItems();
            ClosePanel();
            FileSelectionHandler(fileName);
        }

        private static void CreateItemList(string editableItemName)
        {
            // The rows are placed as they are allocated, but SortFileItems and
            // ResetFileItemPositions below place them again in sorted order.
            fileItems.Clear();
            scrollPanel.GetComponent<UIScrollView>().ResetPosition();
            Vector3 pos = itemInitialPos;
            
            if (editableItemName != null)
            {
                // The editable row is stamped with DateTime.Now and is kept at index 0 by
                // SortFileItems, whichever sort order is active.
                FileItem fi = FileItem.Allocate(scrollPanel, editableItemName, DateTime.Now, pos, true);
                fileItems.Add(fi);
                pos += itemOffset;
            }

            // GetFiles returns paths that already include the folder, so only the names are kept:
            // the callers combine the chosen name with the folder again (a relative folder would
            // appear twice). An empty folder leaves only the editable row, or no rows at all.
            string[] filenames = Array.ConvertAll(Directory.GetFiles(currentFolder, currentSearchPattern), Path.GetFileName);
            foreach (string fn in filenames)
            {
                string path = Path.Combine(currentFolder, fn);
                // The file's last write time is what the date sort and the date label show.
                DateTime ts = Directory.GetLastWriteTime(path);

                FileItem fi = FileItem.Allocate(scrollPanel, fn, ts, pos, false);
                fileItems.Add(fi);
                pos += itemOffset;
            }

            SortFileItems();
            ResetFileItemPositions();
            scrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        private static void ClearFileItems()
        {
            foreach (FileItem go in fileItems)
            {
                FileItem.Release(go);
            }

            fileItems.Clear();
        }

        ///<summary>
        /// Open the main panel
        ///</summary>
        private static void OpenPanel(string newFileName)
        {
            // Registers CloseCancel as the Escape handler and dims the background; ClosePanel pops
            // the handler and undims.
            InputManager.AddModalKeyHandler(new UIHelper.EscapeKeyHandler(CloseCancel));
            ModalDimmer.Dim();

            if (!initialized)
                Initialize();

            /*
             * Initialize the main panel
             */
            CreateItemList(newFileName);
            // Clears the selection because a previous row could have been released back to the
            // pool.
            selectedFileItem = null;

            // Enable the panel
            EnablePanels(true);
            open = true;

            // With a suggested name, row 0 is the editable row, which is selected so the action
            // button saves under that name straight away.
            if (newFileName != null)
            {
                fileItems[0].IsSelected = true;
                selectedFileItem = fileItems[0];
            }
        }

        ///<summary>
        /// Close the main panel
        ///</summary>
        private static void ClosePanel()
        {
            // The inner block runs only once per open, however many exit paths call ClosePanel.
            if (open)
            {
                InputManager.PopModalKeyHandler();
                ModalDimmer.UnDim();
                EnablePanels(false);
                ClearFileItems();
                open = false;
            }
        }

        private static void CloseCancel()
        {
            // Deselects first so that no border stays on a row as it goes back to the pool, then
            // notifies the callback with null.
            FileSelected(null);
            ClearFileItems();
            ClosePanel();
            FileSelectionHandler(null);
        }

        ///<summary>
        /// Enable/Disable the file selection panels
        ///</summary>
        private static void EnablePanels(bool toggle)
        {
            // Showing or hiding the root object also shows or hides every row parented under the
            // scroll view.
            NGUITools.SetActive(mainPanel, toggle);
        }

        private static void SortFileItems()
        {
            FileItem editableItem = null;

            // The editable row is taken out so that it does not take part in the sort, then put
            // back at the front.
            if (fileItems.Count > 0 && fileItems[0].Editable)
            {
                editableItem = fileItems[0];
                fileItems.RemoveAt(0);
            }

            if (sortByDate)
            {
                // The comparison is negated so the newest files come first: a file written at
                // 10:00 sorts above one written at 09:00.
                fileItems.Sort((x,y) => -DateTime.Compare(x.TimeStamp, y.TimeStamp));
            }
            else
            {
                // This is an ordinary culture-aware ascending comparison of the full file names,
                // extensions included.
                fileItems.Sort((x, y) => string.Compare(x.FileName, y.FileName));
            }

            if (editableItem != null)
                fileItems.Insert(0, editableItem);
        }

        private static void ResetFileItemPositions()
        {
            // Each row is placed by its index rather than its old position, so any gaps or
            // overlaps left by earlier moves are removed.
            Vector3 pos = itemInitialPos;

            for (int i = 0; i < fileItems.Count; ++i)
            {
                Transform trans = fileItems[i].gameObject.transform;
                Vector3 translocalPosition = trans.localPosition;
                translocalPosition = pos;
                trans.localPosition = translocalPosition;
                pos += itemOffset;
            }
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////////////////////////
        // private inner class

        private class FileItem
        {
            /// <summary>
            /// Pooled visual row wrapping one copy of the template. freeItems is shared by all rows
            /// and holds released copies, which Allocate reuses before creating new ones.
            /// </summary>
            public GameObject gameObject;
            private bool _isEnabled;
            private bool _isSelected;
            /// <summary>
            /// Marks the save-name row that SortFileItems keeps at the top; it is set through
            /// SetFile.
            /// </summary>
            public bool Editable;

            UISprite border;
            UILabel nameLabel;
            UILabel dateLabel;
            UIButton button;
            UIInput inputField;
            BoxCollider inputCollider;

            /// <summary>
            /// Loaded by LoadTemplate and copied for each new row.
            /// </summary>
            static GameObject template;
            static List<FileItem> freeItems = new List<FileItem>();

            private FileItem(GameObject go)
            {
                gameObject = go;
                border = ObjectHelper.GetComponentInChild<UISprite>(go, "ButtonSelected", true);
                button = ObjectHelper.GetComponentInChild<UIButton>(go, "ButtonBG", true);
                nameLabel = ObjectHelper.GetComponentInChild<UILabel>(go, "Label Name", true);
                dateLabel = ObjectHelper.GetComponentInChild<UILabel>(go, "Label Date", true);

                // The name label carries the text input and its collider, which SetFile switches
                // on only for the editable row.
                inputField = nameLabel.GetComponent<UIInput>();
                inputCollider = nameLabel.GetComponent<BoxCollider>();

                // The handlers are attached once, when the row is constructed, and stay attached
                // while the row moves in and out of the pool.
                EventListenerEx.Get(button.gameObject).onClick += ClickHandler;
                EventListenerEx.Get(button.gameObject).onDoubleClick += DoubleClickHandler;

                inputField.onSubmit.Add(new EventDelegate(SubmitHandler));
                inputField.onChange.Add(new EventDelegate(InputChangeHandler));
                EventListenerEx.Get(inputField.gameObject).onSelect += SelectHandler;
            }

            /// <summary>
            /// Only stores a flag: Allocate sets it to true, and nothing in the panel reads it.
            /// </summary>
            public bool IsEnabled
            {
                get
                {
                    return _isEnabled;
                }
                set
                {
                    if (value != _isEnabled)
                        _isEnabled = value;
                }
            }

            public bool IsSelected
            {
                get
                {
                    return _isSelected;
                }
                set
                {
                    // The border changes only when the value actually changes, which is why
                    // Allocate sets the value twice.
                    if (value != _isSelected)
                    {
                        _isSelected = value;
                        SetBorder();
                    }
                }
            }

            public string FileName { get; private set; }
            public DateTime TimeStamp { get; private set; }

            /// <summary>
            /// ChangeExtension replaces any existing extension, so "slot1" or "slot1.txt" with
            /// extension "sav" both become "slot1.sav".
            /// </summary>
            public string GetFileNameWithExtension()
            {
                string filename = FileName;

                if (Path.GetExtension(filename) != currentExtension)
                    filename = Path.ChangeExtension(filename, currentExtension);

                return filename;
            }

            public static void LoadTemplate()
            {
                string panelFile = "UI/Panels/UI_LoadSaveTemplate/Panel_LoadSaveTemplate";
                GameObject templatePanel = CreateHUD.LoadTemplatePanel(panelFile);

                template = ObjectHelper.GetChildByName(templatePanel, "Dummy_LoadSaveTemplate", true);
            }

            public static FileItem Allocate(GameObject parent, string fileName, DateTime ts, Vector3 pos, bool editable)
            {
                FileItem fi;

                // Reuse takes the most recently released row, so the pool behaves as a stack.
                if (freeItems.Count > 0)
                {
                    // Get the last free item
                    int index = freeItems.Count - 1;
                    fi = freeItems[index];
                    freeItems.RemoveAt(index);

                    // Move it to the correct parent
                    fi.gameObject.transform.parent = parent.transform;
                }
                else
                {
                    // Create a copy of the item prefab, attach it to the parent
                    GameObject go = NGUITools.AddChild(parent, template);

                    fi = new FileItem(go);
                }

                // The position is set after reparenting because localPosition is relative to the
                // new parent.
                fi.gameObject.transform.localPosition = pos;
                fi.SetFile(fileName, ts, editable);
                fi.Activate();
                fi.IsEnabled = true;
                // Setting true and then false always leaves the row unselected with its border
                // hidden. A row returned from the pool already marked selected skips the true step
                // and is cleared by the false step; an unselected one goes to true and back, which
                // runs SetBorder both times.
                fi.IsSelected = true;
                fi.IsSelected = false;
                return fi;
            }

            public static void Release(FileItem fi)
            {
                // A second release of the same row only logs a warning, because adding it to the
                // pool twice would let two later Allocate calls share one object.
                if (!freeItems.Contains(fi))
                {
                    fi.gameObject.SetActive(false);
                    // The row is detached from the scroll view, so the scroll view only holds
                    // active rows.
                    fi.gameObject.transform.parent = null;
                    freeItems.Add(fi);
                }
                else
                {
                    MyDebug.Warning("UI", "Attempting to free file item that has already been freed");
                }
            }

            private void Activate()
            {
                gameObject.SetActive(true);
            }

            /// <summary>
            /// Focusing the editable field selects its row the same way a click would.
            /// </summary>
            private void SelectHandler(GameObject go, bool state)
            {
                Sound2D.PlayUI("DefaultButton");
                FileSelected(this);
            }

            private void ClickHandler(GameObject go)
            {
                Sound2D.PlayUI("DefaultButton");
                FileSelected(this);
            }

            private void DoubleClickHandler(GameObject go)
            {
                FileSelected(this);
                // A double-click selects the row and then closes the panel with that row's name.
                ReturnFile(this);
            }

            private void SubmitHandler()
            {
                // Takes the field's text as the name before returning it, so the callback gets
                // exactly what was submitted, with the extension applied.
                InputManager.IgnoreNextKeypress = true;
                FileSelected(this);
                FileName = inputField.value;

                ReturnFile(this);
            }

            private void InputChangeHandler()
            {
                // Keeps FileName in step with what is typed, so the action button uses the current
                // text even without a submit.
                FileName = inputField.value;
            }

            private void SetBorder() 
            {
                if(_isSelected)
                {
                    border.enabled = true;
                }
                else
                {
                    border.enabled = false;
                }
            }

            private void SetFile(string fn, DateTime ts, bool editable)
            {
                FileName = fn;
                TimeStamp = ts;
                Editable = editable;

                // The label hides the extension, while FileName keeps it for sorting and for
                // building the returned name.
                nameLabel.text = Path.GetFileNameWithoutExtension(fn);

                if (editable)
                {
                    // Only the editable row takes text input and shows no date; read-only rows
                    // disable the input and its collider, so clicks reach the button instead.
                    inputField.enabled = true;
                    inputCollider.enabled = true;
                    inputField.value = fn;
                    dateLabel.text = string.Empty;
                }
                else
                {
                    inputField.enabled = false;
                    inputCollider.enabled = false;
                    // The date is formatted with DateTime.ToString, which follows the current
                    // culture.
                    dateLabel.text = TimeStamp.ToString();
                }
            }
        }
    }
}
