/*
 * Holds one console command: its name, its help text and the delegate to invoke.
 */
namespace Irrelevant.Assets.Scripts.Debugging
{
	public class CCommand
	{
		public string m_helpmsg = string.Empty;
		public string comname = string.Empty;
		public ConsoleCommandMethod Method = null;

		public CCommand()
		{
			Method = null;
		}

		public CCommand(string name, string help, ConsoleCommandMethod func)
		{
			Method = func;
			comname = name;
			m_helpmsg = help;
		}
	}
}
