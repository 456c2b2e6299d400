/*
 * Bit-flag enums for attack and facing directions, plus a plain enum of strike outcomes; the
 * [Flags] values combine with bitwise OR.
 */
using System;

using UnityEngine;
using Debug = UnityEngine.Debug;


using CT = Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    [Flags]
    public enum AttackDirs
    {
        None = 0,
        Left = 1 << 0,
        Center = 1 << 1,
        Right = 1 << 2
    }

    [Flags]
    public enum DirBits
    {
        None = 0,
        Front = 1 << 0,
        Left = 1 << 1,
        Rear = 1 << 2,
        Right = 1 << 3,
        /// <summary>
        /// All is 0xf, the OR of the four single bits 1, 2, 4 and 8.
        /// </summary>
        All = 0xf
    }

    public enum StrikeResult { 
		None, 
		KnockBack, 
		Kill 
	}
}
