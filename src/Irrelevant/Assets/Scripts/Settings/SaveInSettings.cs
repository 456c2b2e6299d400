/*
 * Attribute that carries an optional Prefix string, which stays empty unless the constructor is
 * given one.
 */
namespace Irrelevant.Assets.Scripts.Settings
{
    public class SaveInSettings : System.Attribute
    {
        public string Prefix = string.Empty;

        public SaveInSettings()
        {
        }

        public SaveInSettings(string prefix)
        {
            Prefix = prefix;
        }
    }
}
