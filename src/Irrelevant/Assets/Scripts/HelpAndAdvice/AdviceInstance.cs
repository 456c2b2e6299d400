/*
 * Pairs an advice item with the trigger environment that produced it; Pos reads the environment's
 * position on each access, so it needs Env to be non-null.
 */
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
    class AdviceInstance
    {
        public AdviceInstance(AdviceItem it, TriggerEnvironment env)
        {
            Item = it;
            Env = env;
        }

        public AdviceItem Item { get; private set; }
        public SPos? Pos { get { return Env.Pos; } }
        public TriggerEnvironment Env { get; private set; }
    }
}
