/*
 * Loads help pages from an XML resource into a shared static list and serves lookups by ID,
 * filtered by whether input is touch-controlled. Each Page element becomes a HelpPage whose
 * children are parsed into typed items: headers, text, list entries, links, and graphics built
 * from sprite elements. ItemBase reads the layout attributes these items have in common. ReadData
 * clears the list, loads the resource, builds a contents page linking each loaded page that fits
 * the current input mode, and then adds the not-found page that lookups fall back to. Text tags
 * and titles are translated as they are constructed, so translated text is fixed at load time.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
    class HelpPage
    {
        /// <summary>
        /// Any matches every input mode, Touch matches only when InputManager reports touch
        /// control, and Desktop matches only when it does not.
        /// </summary>
        public enum SystemType
        {
            Desktop,
            Touch,
            Any
        }

        /// <summary>
        /// Unless attributes override them, LeftMargin and Width are 0, NewLine and AlignBottom are
        /// false, Color is white and ForSystem is Any.
        /// </summary>
        public class ItemBase
        {
            public int LeftMargin;
            public int Width;
            public bool NewLine;
            public bool AlignBottom;
            public Color Color = Color.white;
            public SystemType ForSystem = SystemType.Any;

            /// <summary>
            /// Each attribute overwrites its field only when it is present and non-empty, so
            /// constructor defaults such as NewLine = true survive when the XML leaves them out.
            /// int.Parse and bool.Parse throw on malformed text such as Width="abc". AlignBottom is
            /// not read here.
            /// </summary>
            public void ReadCommonAttributes(IXMLNode xr)
            {
                string leftMargin = XmlHelper.GetAttributeValue(xr, "LeftMargin");
                if (!string.IsNullOrEmpty(leftMargin))
                {
                    LeftMargin = int.Parse(leftMargin);
                }
                string width = XmlHelper.GetAttributeValue(xr, "Width");
                if (!string.IsNullOrEmpty(width))
                {
                    Width = int.Parse(width);
                }
                string newLine = XmlHelper.GetAttributeValue(xr, "NewLine");
                if (!string.IsNullOrEmpty(newLine))
                {
                    NewLine = bool.Parse(newLine);
                }
                string forSystem = XmlHelper.GetAttributeValue(xr, "SystemType");
                if (!string.IsNullOrEmpty(forSystem))
                {
                    // Enum.Parse as called here is case-sensitive, so the attribute must spell a
                    // member name exactly, such as "Touch".
                    ForSystem = (SystemType)System.Enum.Parse(typeof(SystemType), forSystem);
                }
                string clr = XmlHelper.GetAttributeValue(xr, "Color");
                if (!string.IsNullOrEmpty(clr))
                {
                    this.Color = NGUIText.ParseColor(clr);
                }
            }

            /// <summary>
            /// Reads InputManager on every call, so the answer follows the current input mode. It
            /// reaches the final false only for a value outside the three members.
            /// </summary>
            public bool MatchesSystem()
            {
                switch (ForSystem)
                {
                    case SystemType.Any:
                        return true;
                    case SystemType.Touch:
                        return (InputManager.IsTouchControlled);
                    case SystemType.Desktop:
                        return (!InputManager.IsTouchControlled);
                }
                return false;
            }
        }

        public class TextItemBase : ItemBase
        {
            public string Text;

            /// <summary>
            /// NewLine is set before ReadCommonAttributes runs, so a text item starts a new line
            /// unless the XML sets NewLine="false". A null or empty tag is stored untranslated,
            /// which lets CreateContentsPage build a link and fill in its text afterwards.
            /// </summary>
            public TextItemBase(string s)
            {
                NewLine = true;
                if (string.IsNullOrEmpty(s))
                {
                    Text = s;
                }
                else
                {
                    Text = TextManager.Translate(s);
                }
            }
        }

        public class HeaderItem : TextItemBase
        {
            public HeaderItem(string s) : base(s)
            {
                // Headers are the only items that set AlignBottom.
                AlignBottom = true;
            }
        }
        public class TextItem : TextItemBase
        {
            public TextItem(string s) : base(s) { }
        }
        /// <summary>
        /// Differs from TextItem only by its type, which is the one thing that marks an entry as a
        /// list item.
        /// </summary>
        public class ListItem : TextItem
        {
            public ListItem(string s) : base(s) { }
        }
        public class LinkItem : TextItemBase
        {
            /// <summary>
            /// Stored as given. GetSystemRelevantPage returns the not-found page for an ID that no
            /// page matching the current input mode has.
            /// </summary>
            public readonly string TargetPageID;

            public LinkItem(string id, string targetID) : base(id)
            {
                this.TargetPageID = targetID;
            }
        }

        /// <summary>
        /// The AlignPreviousTop field is filled from the XML attribute AlignLastTop, as ReadGraphic
        /// shows. Items holds the sprite elements in document order.
        /// </summary>
        public class Graphic : ItemBase
        {
            public int LeftBorder;
            public int RightBorder;
            public int CenterX;
            public bool AlignPreviousTop;
            public List<GraphicElement> Items = new List<GraphicElement>();
        }

        /// <summary>
        /// Size stays zero unless ReadGraphic finds a W or H attribute.
        /// </summary>
        public class GraphicElement
        {
            public string Name;
            public Vector3 Offset;
            public Vector2 Size;
            public bool FlipX;
            public Color Color = Color.white;

            public GraphicElement(string name, Vector3 offset)
            {
                Name = name;
                Offset = offset;
            }
        }

        public readonly string ID;
        public readonly string Title;
        public readonly SystemType ForSystem = SystemType.Any;
        /// <summary>
        /// Filled in XML child order, which is the order in which items are kept.
        /// </summary>
        public List<ItemBase> Items = new List<ItemBase>();

        /// <summary>
        /// Children become items in document order. Any child element name not handled below is
        /// reported through XmlErrorHelper and skipped, and the page goes on loading.
        /// </summary>
        private HelpPage(IXMLNode xr)
        {
            ID = XmlHelper.GetAttributeValue(xr, "ID");

            // Check for system type
            ForSystem = SystemType.Any;
            string forSystem = XmlHelper.GetAttributeValue(xr, "SystemType");
            if (!string.IsNullOrEmpty(forSystem))
            {
                ForSystem = (SystemType)System.Enum.Parse(typeof(SystemType), forSystem);
            }

            Title = XmlHelper.GetAttributeValue(xr, "Title");
            Title = TextManager.Translate(Title);

            foreach (IXMLNode child in xr.Children)
            {
                switch (child.value)
                {
                    case "Header":
                        {
                            string text = XmlHelper.GetAttributeValue(child, "TextTag");
                            // The item is added before its attributes are read. This works because
                            // the list holds the same object, so it sees the later changes.
                            TextItemBase header = new HeaderItem(text);
                            Items.Add(header);
                            header.ReadCommonAttributes(child);
                            break;
                        }
                    case "Text":
                        {
                            string text = XmlHelper.GetAttributeValue(child, "TextTag");
                            TextItemBase ti = new TextItem(text);
                            Items.Add(ti);
                            ti.ReadCommonAttributes(child);
                            break;
                        }
                    case "ListItem":
                        {
                            string text = XmlHelper.GetAttributeValue(child, "TextTag");
                            TextItemBase li = new ListItem(text);
                            Items.Add(li);
                            li.ReadCommonAttributes(child);
                            break;
                        }
                    case "Link":
                        {
                            string text = XmlHelper.GetAttributeValue(child, "TextTag");
                            string targetID = XmlHelper.GetAttributeValue(child, "TargetPageID");
                            TextItemBase link = new LinkItem(text, targetID);
                            Items.Add(link);
                            link.ReadCommonAttributes(child);
                            break;
                        }
                    // ReadGraphic appends the finished graphic to Items itself.
                    case "Graphic":
                        ReadGraphic(child);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedElement(child, ID);
                        break;
                }
            }
        }

        /// <summary>
        /// Used for the generated contents and not-found pages. These start with no items and their
        /// title is translated from a fixed tag.
        /// </summary>
        private HelpPage(string id, string title, SystemType fp)
        {
            ID = id;
            Title = TextManager.Translate(title);
            ForSystem = fp;
        }

        /// <summary>
        /// Every page lives here, including the generated contents and not-found pages once
        /// ReadData has run. Duplicate IDs are allowed, so a Touch variant and a Desktop variant
        /// can share one ID.
        /// </summary>
        private static List<HelpPage> Pages = new List<HelpPage>();

        /// <summary>
        /// Read the HelpPage data from resources
        /// </summary>
        public static void ReadData(bool reload)
        {
            // Order matters. The contents page is built from the pages loaded just above. The
            // not-found page is added after it, so it is never listed. On a repeat call all pages
            // are cleared first and then built again.
            Pages.Clear();
            // Clearing the reference stops CreateContentsPage from acting on a page left over from
            // a previous load.
            contentsPage = null;
            ReadDataFromResource("XML/HelpPage");
            CreateContentsPage();
            CreateNotFoundPage();
        }

        /// <summary>
        /// Returns what XmlHelper reports, and logs progress only on success.
        /// </summary>
        public static bool ReadDataFromResource(string resourceName)
        {
            bool ok = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
            if (ok)
            {
                MyDebug.Info("Progress", "Loaded Help Page " + resourceName);
            }
            return ok;
        }

        /// <summary>
        /// Gets the relevant page.
        /// </summary>
        /// <returns>The relevant page.</returns>
        public static HelpPage GetSystemRelevantPage(string ID)
        {
            // Linear scan in which the first page with a matching ID and input mode wins. Loaded
            // pages come first, followed by the contents page and then the not-found page.
            foreach (HelpPage hp in Pages)
            {
                if (hp.ID == ID && hp.MatchesSystem()) { return hp; }
            }
            // notFoundHelpPage is null until ReadData has run, so a lookup before then that finds
            // no page returns null.
            return notFoundHelpPage;
        }

        /// <summary>
        /// Both references are replaced by the next ReadData.
        /// </summary>
        static HelpPage notFoundHelpPage;
        static HelpPage contentsPage;
        /// <summary>
        /// Added after the contents page is built, so it is not linked from the contents. It stays
        /// findable by its own ID "Not Found".
        /// </summary>
        static void CreateNotFoundPage()
        {
            HelpPage hp = new HelpPage("Not Found", "HPTitle Not Found", SystemType.Any);
            Pages.Add(hp);
            notFoundHelpPage = hp;
            hp.Items.Add(new TextItem("HPText Not Found"));
        }

        /// <summary>
        /// The contents reflect the input mode at build time. Example: on a desktop, with page A
        /// marked Any and page B marked Touch, the contents gets a single link, to A. The skip test
        /// for notFoundHelpPage matters only if the not-found page is already in the list when this
        /// runs.
        /// </summary>
        static void CreateContentsPage()
        {
            if (contentsPage != null)
            {
                Pages.Remove(contentsPage);
                contentsPage = null;
            }
            HelpPage helpPage = new HelpPage("Contents", "HPTitle Contents", SystemType.Any);
            contentsPage = helpPage;
            foreach (HelpPage hp in Pages)
            {
                if (hp == contentsPage || hp == notFoundHelpPage) { continue; }
                if (!hp.MatchesSystem()) { continue; }
                // The link is built with an empty tag so nothing is translated, and then given the
                // page title, which was already translated when the page was loaded.
                LinkItem link = new LinkItem(string.Empty, hp.ID);
                link.Text = hp.Title;
                helpPage.Items.Add(link);

            }
            Pages.Add(helpPage);
        }

        /// <summary>
        /// Returns true only for Page elements. Any other top-level element name yields false.
        /// </summary>
        static bool ReadTopLevelElement(IXMLNode node)
        {
            bool ok = false;
            switch (node.value)
            {
                case "Page":
                    HelpPage hp = new HelpPage(node);
                    Pages.Add(hp);
                    ok = true;
                    break;
            }
            return ok;
        }

        /// <summary>
        /// Reads the shared and graphic-specific attributes, then turns each Sprite child into a
        /// GraphicElement. Each element is added to this page's Items after all its children have
        /// been read.
        /// </summary>
        void ReadGraphic(IXMLNode xr)
        {
            Graphic graphic = new Graphic();
            graphic.ReadCommonAttributes(xr);
            string ls = XmlHelper.GetAttributeValue(xr, "LeftBorder");
            if (!string.IsNullOrEmpty(ls))
            {
                graphic.LeftBorder = int.Parse(ls);
            }
            string rs = XmlHelper.GetAttributeValue(xr, "RightBorder");
            if (!string.IsNullOrEmpty(rs))
            {
                graphic.RightBorder = int.Parse(rs);
            }
            string alt = XmlHelper.GetAttributeValue(xr, "AlignLastTop");
            if (!string.IsNullOrEmpty(alt))
            {
                graphic.AlignPreviousTop = bool.Parse(alt);
            }
            string cts = XmlHelper.GetAttributeValue(xr, "CenterX");
            if (!string.IsNullOrEmpty(cts))
            {
                graphic.CenterX = int.Parse(cts);
            }
            foreach (IXMLNode child in xr.Children)
            {
                switch (child.value)
                {
                    case "Sprite":
                        {
                            string name = XmlHelper.GetAttributeValue(child, "Name");
                            Vector3 offset = Vector3.zero;
                            // Vector3.zero converts implicitly to Vector2 and drops z.
                            Vector2 size = Vector3.zero;
                            string xs = XmlHelper.GetAttributeValue(child, "X");
                            if (!string.IsNullOrEmpty(xs))
                            {
                                // Parsed as an int and then cast, so a fractional value such as
                                // "1.5" throws.
                                offset.x = (float)int.Parse(xs);
                            }
                            string ys = XmlHelper.GetAttributeValue(child, "Y");
                            if (!string.IsNullOrEmpty(ys))
                            {
                                offset.y = (float)int.Parse(ys);
                            }
                            GraphicElement ge = new GraphicElement(name, offset);
                            string cs = XmlHelper.GetAttributeValue(child, "Color");
                            if (!string.IsNullOrEmpty(cs))
                            {
                                ge.Color = NGUIText.ParseColor(cs);
                            }
                            string ws = XmlHelper.GetAttributeValue(child, "W");
                            if (!string.IsNullOrEmpty(ws))
                            {
                                size.x = (float)int.Parse(ws);
                                // Size carries forward. With W="40" and no H, Size is (40, 0), and
                                // an H given as well fills in y.
                                ge.Size = size;
                            }
                            string hs = XmlHelper.GetAttributeValue(child, "H");
                            if (!string.IsNullOrEmpty(hs))
                            {
                                size.y = (float)int.Parse(hs);
                                ge.Size = size;
                            }
                            // The attribute name is literally "flipXStr".
                            string fs = XmlHelper.GetAttributeValue(child, "flipXStr");
                            if (!string.IsNullOrEmpty(fs))
                            {
                                ge.FlipX = bool.Parse(fs);
                            }
                            graphic.Items.Add(ge);
                        }
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(child, "Help Page Graphic " + this.ID);
                        break;
                }
            }
            Items.Add(graphic);
        }

        /// <summary>
        /// Same rule as ItemBase.MatchesSystem, applied to the whole page during lookup and when
        /// building the contents.
        /// </summary>
        private bool MatchesSystem()
        {
            switch (ForSystem)
            {
                case SystemType.Any:
                    return true;
                case SystemType.Touch:
                    return (InputManager.IsTouchControlled);
                case SystemType.Desktop:
                    return (!InputManager.IsTouchControlled);
            }
            return false;
        }
    }
}
