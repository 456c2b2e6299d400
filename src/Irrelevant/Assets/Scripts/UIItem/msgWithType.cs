/*
 * Holds a message string paired with an info-type string, both initially empty.
 */
namespace Irrelevant.Assets.Scripts.UIItem {
    public class msgWithType {
        public string m_str = string.Empty;
        public string m_infoType = string.Empty;
    }
}
