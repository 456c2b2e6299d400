/*
 * Types for the help and advice system: the area advice applies to, delegate shapes that either
 * read a bool, float or string from a TriggerEnvironment or act on it, and the trigger events.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;


using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame;

using MapDisplayMode = Irrelevant.Assets.Scripts.CoreGame.MapDisplayMode;



namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	using Terrain;
	using UnityUtils;
	using CoreGame.Battle;

	enum AdviceArea
	{
		Campaign,
		Battle
	}

	delegate bool BoolParamaterDelegate( TriggerEnvironment env );
	delegate float FloatParamaterDelegate( TriggerEnvironment env );
	/// <summary>
	/// This delegate returns nothing, so it is the one that acts on the environment instead of
	/// reading a value from it.
	/// </summary>
	delegate void MakeItSoDelegate( TriggerEnvironment env );
	delegate string StringParamaterDelegate( TriggerEnvironment env );

	public enum Triggers
	{
		StartScenario,
		OpenOwnSettlement,
		StartTurn,
		SettlementStartTurn,
		MoveOrdered,
		StackSelected,
		MoveFailed,
		Follows,
		ScreenOpened,
		HelpScreenClosed,
		UnitsEmbarked,
		HintMessageClosed,
		BuildingSelected,
		MessageOpened,
		/// <summary>
		/// Num has value 14 and counts the triggers before it.
		/// </summary>
		Num
	}
}
