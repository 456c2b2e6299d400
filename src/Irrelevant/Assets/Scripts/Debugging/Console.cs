using UnityEngine;
using Debug = UnityEngine.Debug;


using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;




namespace Irrelevant.Assets.Scripts.Debugging
{
    // Must be same as GameData.ConsoleCommandMethod
    public delegate bool ConsoleCommandMethod(string args, out string msg);
}
