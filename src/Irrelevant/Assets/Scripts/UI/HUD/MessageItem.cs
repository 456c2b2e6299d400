/*
 * Builds and refreshes the rows of an NGUI list that shows the current player's event messages.
 * Init loads a row template once. CreateList then takes one row per message from a pool of
 * released rows, or clones a new one, fills it through Update and sorts the result with
 * CompareEventMessages. Clicking a row runs the message's action, marks the row read and passes
 * the message to ListDisplay.UpdateMessage. Release hides a row and returns it to the shared
 * static pool, so the next CreateList can reuse it.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    internal class MessageItem : ListItem
    {
        private UISprite statusIcon;
        private UISprite statusBGIcon;
        private UISprite categorySprite;
        private UISprite statusGradient;
        private UILabel typeLabel;
        private UILabel locationLabel;

        public CoreGame.Players.EventMessage Message;

        /// <summary>
        /// Read is kept on the row, not on the message. It picks the label colour and status pip in
        /// Update, and Release clears it, so a pooled row handed out again starts unread.
        /// </summary>
        public bool Read;
        public bool Urgent;

        /// <summary>
        /// Set by Init; the constructor clones this template, so Init must run before the first
        /// CreateList.
        /// </summary>
        private static GameObject template;
        private static Color defaultTypeLabelColor;

        private MessageItem(GameObject parent)
        {
            GameObject buttonGO = NGUITools.AddChild(parent, template);
            NGUITools.SetActive(buttonGO, true);
            gameObject = buttonGO;

            background = buttonGO.GetComponentInChild<UISprite>("ButtonBG");
            selectedSprite = buttonGO.GetComponentInChild<UISprite>("ButtonSelected");
            icon = buttonGO.GetComponentInChild<UISprite>("Sprite (UnitType)");
            statusIcon = buttonGO.GetComponentInChild<UISprite>("Sprite (Icon Status)");
            statusBGIcon = buttonGO.GetComponentInChild<UISprite>("Sprite (Icon StatusBG)");
            categorySprite = buttonGO.GetComponentInChild<UISprite>("Sprite (Category Gradient)");
            statusGradient = buttonGO.GetComponentInChild<UISprite>("Sprite (Status Gradient)");
            typeLabel = buttonGO.GetComponentInChild<UILabel>("Label (Event Type)");
            locationLabel = buttonGO.GetComponentInChild<UILabel>("Label (Location)");

            // Handlers are attached only when a row is built; pooled rows keep theirs, which is
            // why the reuse path in CreateList adds none.
            EventListenerEx.Get(background.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(background.gameObject).onDoubleClick += DoubleClickHandler;
        }

        /// <summary>
        /// Used as a stack: rows are taken from the end, so RemoveAt shifts no other entries.
        /// </summary>
        private static List<MessageItem> freeList = new List<MessageItem>();

        public static void Init()
        {
            GameObject holder = CreateHUD.LoadTemplatePanel("UI/Panels/UI_ListPanelTemplate/Panel_ListViewTemplateEvents");
            template = holder.GetChildByName("Dummy_ListViewTemplateEvents");
            defaultTypeLabelColor = template.GetComponentInChild<UILabel>("Label (Event Type)").color;
        }

        public static List<ListItem> CreateList(GameObject container)
        {
            List<ListItem> ret = new List<ListItem>();
            foreach (CoreGame.Players.EventMessage ev in GameController.CurrentPlayer.Messages)
            {
                MessageItem item = null;
                if (freeList.Count > 0)
                {
                    int index = freeList.Count - 1;
                    item = freeList[index];
                    freeList.RemoveAt(index);
                    // A pooled row may have come from another container, so it is reparented and
                    // reactivated before reuse.
                    item.gameObject.transform.parent = container.transform;
                    NGUITools.SetActive(item.gameObject, true);
                }
                else
                {
                    item = new MessageItem(container);
                }
                item.Select(false);
                item.Update(ev);

                ret.Add(item);
            }

            SortList(ret);
            return ret;
        }

        public static void SortList(List<ListItem> items)
        {
            // List.Sort is not stable, so rows that compare equal may change order between sorts.
            items.Sort(delegate(ListItem x, ListItem y)
                       {
                           return CompareEventMessages(x, y);
                       });
        }

        public void Update(CoreGame.Players.EventMessage ev)
        {
            Message = ev;
            Urgent = ev.Urgent;

            typeLabel.text = Message.Name;
            if (Read)
            {
                typeLabel.color = UISettings.Instance.ListMessageReadText;
            }
            else
            {
                typeLabel.color = defaultTypeLabelColor;
            }
            locationLabel.text = Message.LocationName;

            // Read takes precedence over Urgent, so a read urgent message shows the read pip and
            // no gradient.
            if (Read)
            {
                statusIcon.SetSpritePerfectly("G_Icon_List_EventPipRead_01");
                statusIcon.enabled = true;
                statusBGIcon.enabled = true;
                statusGradient.enabled = false;
            }
            else if (Urgent)
            {
                // Urgent and unread: the pip shows, plus a status gradient tinted with the
                // message's category colour.
                statusIcon.SetSpritePerfectly("G_Icon_List_EventPipUrgent_01");
                statusIcon.enabled = true;
                statusBGIcon.enabled = true;
                statusGradient.enabled = true;
                statusGradient.color = Message.CategoryColor;
            }
            else
            {
                statusIcon.enabled = false;
                statusBGIcon.enabled = false;
                statusGradient.enabled = false;
            }
            icon.SetSpritePerfectly(Message.IconName);
            categorySprite.color = Message.CategoryColor;

            selectedSprite.enabled = Selected;
        }

        public override void Release()
        {
            Read = Urgent = false;
            NGUITools.SetActive(gameObject, false);
            freeList.Add(this);
        }

        /// <summary>
        /// Orders unread rows before read ones, then by ascending Message.Priority. Example: an
        /// unread row with priority 5 against a read row with priority 0 gives -1, so the unread
        /// row comes first; two unread rows with priorities 2 and 1 give 1, so priority 1 comes
        /// first. Every item passed in must be a MessageItem, since the cast results are
        /// dereferenced directly.
        /// </summary>
        private static int CompareEventMessages(ListItem x, ListItem y)
        {
            MessageItem mx = x as MessageItem;
            MessageItem my = y as MessageItem;
            if (mx.Read != my.Read)
            {
                return mx.Read ? 1 : -1;
            }
            return mx.Message.Priority < my.Message.Priority ? -1 : (mx.Message.Priority == my.Message.Priority ? 0 : 1);
        }

        private void ClickHandler(GameObject go)
        {
            // Releasing the right mouse button (index 1) shows the message; any other click runs
            // its OnClick action.
            if (Input.GetMouseButtonUp(1))
            {
                Message.Display();
            }
            else
            {
                Message.OnClick();
            }
            Read = true;
            ListDisplay.UpdateMessage(Message);
        }

        private void DoubleClickHandler(GameObject go)
        {
            Message.OnDoubleClick();
            Read = true;
            ListDisplay.UpdateMessage(Message);
        }
    }
}
