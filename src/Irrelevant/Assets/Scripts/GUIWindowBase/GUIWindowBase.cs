/*
 * Base page type: GUIManager sets its name and size fields, calls Init once and calls Activate on
 * each window pass; the base methods do nothing.
 */
namespace Irrelevant.Assets.Scripts.GUIWindowBase
{
    //////////////////////////////////////////////////////////////////**
    //GUIWindowBase
    //////////////////////////////////////////////////////////////////**    
    public class GUIWindowBase
    {
        public string m_winname = string.Empty;

        public float m_guixsize;
        public float m_guiysize;

        public virtual void Activate()
        {
        }
		
		public virtual void Init()
		{
		}
    }
}
