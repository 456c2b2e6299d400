using System;
using System.Collections.Generic;
using Neutronium;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Terrain
{
	//terrain improvements, like farms, clearings (for civilisations), and maybe other things later
	public class TerrainImprovement
	{
		public enum Type
		{
			Farm,
			Clearing,
			Road,
			Building,
			Num
		}
		
		public Type ImprovementType;
		public short TurnFinished;
		public SPos Pos;
		
		public int _oldTypeIndex;
		public int _newTypeIndex;
		
		/// <summary>
		/// Only indices are stored, so getters resolve against the current global type and player
		/// lists; those lists must keep their order for a stored improvement to stay valid.
		/// </summary>
		public TerrainType OldType
		{
			get			{				return TerrainType.AllTypes[_oldTypeIndex];			}
			set			{				_oldTypeIndex = value.Index;			}
		}
		
		public TerrainType NewType
		{
			get			{				return TerrainType.AllTypes[_newTypeIndex];			}
			set			{				_newTypeIndex = value.Index;			}
		}
		
		int _playerIndex;
		public Player Player
		{
			get			{				 return Player.Players[_playerIndex];				}
			set			{
				 _playerIndex = value.Index;
			}
		}

		public TerrainImprovement(Player p, Type t, SPos pos, TerrainType oldType, TerrainType newType)
		{
			ImprovementType = t;
			Pos = pos;
			// The turn is stored as a short, so turns above 32767 wrap around when cast.
			TurnFinished = (short)GameController.CurrentTurn;
			OldType = oldType;
			NewType = newType;
			
			Player = p;
		}
		
		private TerrainImprovement() { }
		
		/// <summary>
		/// Gets all positions that this improvement can be added to, from a list of seed positions and
		/// a list of disallowed positions. Used initially when figuring out the hexes surrounding a settlement
		/// that can be improved, and repeatedly when performing automatic new-land improvements
		/// I.e. farms and road construction
		/// </summary>
		/// <returns>The improvable hexes.</returns>
		/// <param name="impType">Improvement type.</param>
		/// <param name="player">Player.</param>
		/// <param name="set">Settlement.</param>
		/// <param name="seedHexes">Seed hexes.</param>
		/// <param name="disallowedPositions">Disallowed positions.</param>
		public static List<Pair<SPos, TerrainType.ImprovementPotential>> GetImprovableHexes(
			Type impType, Player player, Settlement set, 
			List<SPos> seedHexes, List<SPos> disallowedPositions)
		{
			// Linear Contains lookups make each check cost the list length, which grows with the
			// number of improvable hexes found.
			List<SPos> hexesChecked = new List<SPos>();
			List<Pair<SPos, TerrainType.ImprovementPotential>> posImp = new List<Pair<SPos, TerrainType.ImprovementPotential>>();
			
			SMap map = SMap.Current;
			int w = map.Width, h = map.Height;
			
			foreach(SPos sp in seedHexes)
			{
				// A seed hex is only recorded when it passes, but its neighbours are scanned even
				// when the seed itself is disallowed or fails.
				if(!disallowedPositions.Contains(sp) && !hexesChecked.Contains(sp))
				{
					//check the seed hex itself
					TerrainType.ImprovementPotential imp = GetImprovementAllowed(sp, player, impType, set);
					if(imp != null)
					{
						hexesChecked.Add(sp);
						Pair<SPos, TerrainType.ImprovementPotential> pImp = new Pair<SPos, TerrainType.ImprovementPotential>(sp, imp);
						posImp.Add(pImp);
					}
				}
				//check the surrounding hexes
				foreach(SPos s in sp.Neighbours(w, h))
				{
					// Neighbours that are also seeds are skipped here because they are tested in
					// their own turn as seeds. A hex that fails is not recorded, so it may be
					// tested again from another seed.
					if(!hexesChecked.Contains(s) && !seedHexes.Contains(s) && !disallowedPositions.Contains(s))
					{
						TerrainType.ImprovementPotential neighbourImp = GetImprovementAllowed(s, player, impType, set);
						if(neighbourImp != null)
						{
							hexesChecked.Add(s);
							Pair<SPos, TerrainType.ImprovementPotential> pImp = new Pair<SPos, TerrainType.ImprovementPotential>(s, neighbourImp);
							posImp.Add(pImp);
						}
					}
				}
			}
		
			return posImp;
		}
		
		/// <summary>
		/// Gets the improvable hexes. Very similar to the above, but doesn't do the surrounding hexes, 
		/// instead it does many many hexes in a radius around the settlement. Used for automatic placement
		/// of buildings.
		/// </summary>
		/// <returns>The improvable hexes.</returns>
		/// <param name="impType">Improvement type.</param>
		/// <param name="player">Player.</param>
		/// <param name="set">Settlement.</param>
		/// <param name="seedHex">Seed hex.</param>
		/// <param name="range">Range.</param>
		/// <param name="disallowedPositions">Disallowed positions.</param>
		public static List<Pair<SPos, TerrainType.ImprovementPotential>> GetImprovableHexes(
			Type impType, Player player, Settlement set, 
			SPos seedHex, int range, List<SPos> disallowedPositions)
		{
			List<Pair<SPos, TerrainType.ImprovementPotential>> posImp = new List<Pair<SPos, TerrainType.ImprovementPotential>>();
			
			// The search radius is 10 beyond the build range, so a settlement up to 10 hexes
			// outside the disc can still claim a hex in it; with range 3, settlements within 13
			// hexes of the seed are checked.
			int maxAllowedDistFromCity = 10 + range;
			List<Settlement> settlements = Settlement.Map.GetAllInRange(seedHex, maxAllowedDistFromCity);
			// This settlement must not compete with itself in the precedence test below, or it
			// would always win the ties against itself and deny its own hexes.
			settlements.Remove(set);
			
			List<SPos> hexesWithinRange = seedHex.GetHexesWithin(range, SMap.Current.Width, SMap.Current.Height);
			foreach(SPos sp in hexesWithinRange)
			{
				if(disallowedPositions.Contains(sp))
					continue;

				//test if it's viable
				TerrainType.ImprovementPotential imp = GetImprovementAllowed(sp, player, impType, set);
				if(imp == null)
					continue;

				//special case checking for unowned hexes. Don't allow it if there are any settlement centres
				//whose min range covers it and that take precedence over this settlement
				int testOwner = ControlMap.OwnerIndex(sp);
				// An index of -1 marks an unowned hex. Only farms are filtered by rival
				// settlements here; other improvement types on unowned hexes pass unchecked.
				if(testOwner == -1)
				{
					if(impType == Type.Farm)
					{
						bool disallow = false;
						foreach(Settlement neighbourSettlement in settlements)
						{				
							//distance of this hex to the neighbouring settlement
							int dist = sp.Distance(neighbourSettlement.Square);
							//if this distance is within the other settlement's core range, no allowed
							if(dist <= neighbourSettlement.Capabilities.Level(CapabilityType.CityMinRange))
							{
								if(neighbourSettlement.SettlementDescription.Level > set.SettlementDescription.Level)
								{
									disallow = true;
								}
								else if(neighbourSettlement.SettlementDescription.Level == set.SettlementDescription.Level)
								{
									//grr. Same level. Test population
									int pop = neighbourSettlement.PopManager.TotalPopulation;
									int mypop = set.PopManager.TotalPopulation;
									if(pop > mypop)
									{
										disallow = true;
									}
									else if(pop == mypop)
									{
										//same pop. One founded earlier, i.e. lower turn number
										if(neighbourSettlement.FoundationTurn <= set.FoundationTurn)
										{
											disallow = true;
										}
									}
								}
							}
						}
						if(disallow)
							continue;
					}
				}
				else
				{
					//it has an owner
					if(ControlMap.SettlementID(sp) != set.UniqueID) //not this settlement - therefore deny it
					{
						continue;
					}
				}
				
				Pair<SPos, TerrainType.ImprovementPotential> pImp = new Pair<SPos, TerrainType.ImprovementPotential>(sp, imp);
				posImp.Add(pImp);
			}
			
			return posImp;
		}
		
		/// <summary>
		/// Gets an hexes improvement, providing it's allowed
		/// </summary>
		/// <returns>The improvement allowed.</returns>
		/// <param name="pos">Position.</param>
		/// <param name="p">P.</param>
		/// <param name="impType">Improvement type.</param>
		public static TerrainType.ImprovementPotential GetImprovementAllowed(SPos pos, Player p, Type impType, Settlement set)
		{
			TerrainType type = SMap.Current.GetTerrain(pos);
			List<TerrainType.ImprovementPotential> imps = type.AllowedImprovements;
			
			// The first matching entry in the terrain's list wins, so the order of
			// AllowedImprovements decides which potential is returned. Null means no entry of this
			// type has its requirements met here.
			foreach(TerrainType.ImprovementPotential imp in imps)
			{
				if (imp.ImprovementType == impType && imp.Requirements.Met(pos, p, set))
				{
					return imp;
				}
			}
			
			return null;
		}
	}
}
