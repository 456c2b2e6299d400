/*
 * Sets up a new single-player custom game from generated map data. It resets the shared game state
 * and creates one active player per listed faction, each with a copied faction and its starting
 * technologies. It then picks starting spots and founds each player's first settlement with
 * population, farms or flocks, a settler and a leader. Spots are kept in two groups: index 0 for
 * farming factions and index 1 for factions tagged "Herders". They are first taken greedily from
 * the map's candidate lists, then improved by swapping out the weakest-scoring spot. The unused
 * candidates finally become AI founding hints for the nearest capital's faction.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    internal static partial class CustomGameSetup {
	    #region New Custom Game Setup
        /// <summary>
        /// Order matters here: the map is made current before the controllers reset, and
        /// GameData.Current must be created before the difficulty is assigned to it.
        /// </summary>
        internal static void CreateSPNormalGame(MapGenerator.GeneratedMapData mapData, List<Faction> factionsPresent, string playerFactionID, DifficultyLevel difficulty) {
            SMap.SetCurrent(mapData.Map);
            GameController.ResetForNewGame();
            GameWorldController.InitForNewMap(SeasonType.Spring);
            GameData.CreateForCustom();
            GameData.Current.DifficultyLevel = difficulty;
            GameWorldController.ClearForNewGame();
            MapResourceInstance.GenerateRandom();
            
            foreach (Faction faction in factionsPresent) {
                // One draw from the shared game random per faction, so the seed each player gets
                // depends on the order of factionsPresent.
                uint random = GameController.GameRandom.Next();
                //for now, make a copy of the faction so we don't destory/mutate the original.
                Faction fCopy = new Faction(faction, faction.ID);
                Player newPlayer = new Player(fCopy, (int)random);
                newPlayer.SetActive();
                
                //set tech
                foreach (Technology knownTech in fCopy.StartingTech) {
                    // Skips technologies the player already has, so a duplicate in StartingTech is
                    // not added twice.
                    if (!newPlayer.TechManager.HasTechnology(knownTech)) {
                        newPlayer.TechManager.AddTechnology(knownTech, TechManager.InventionRecord.InventionMethod.Start);
                    }
                }
            }

            // Runs before the post-creation pass below, so anything it adds to Player.Players is
            // included in that pass.
            Scenario.EnsurePeasantRebelAndBanditFactions();
            
            //have to do this after all players are created.
            foreach (Player player in Player.Players)
                player.InitAferAllPlayersCreated();
            
            // With fog of war off, every player is made to know every other player.
            if (!PlayerSettings.Instance.fogOfWar) {
                foreach (Player player in Player.Players) {
                    player.Relations.MakeAllPlayersKnown();
                }
            }
            
            // Capitals must exist before SetAIHintsForSettlementLocations, which measures
            // distances from each player's Capital.
            InitPlayersForCustomGame(mapData);
            
            int humanPlayerIndex = Player.Players.FindIndex(x => x.Faction.ID == playerFactionID);
            // Falls back to the first player when no faction has the requested ID.
            if (humanPlayerIndex == -1) humanPlayerIndex = 0;
            Player.Players[humanPlayerIndex].IsHuman = true;
            
            SetAIHintsForSettlementLocations(mapData);

            GameWorldController.InitForNewGame();
            MapEncounterInstance.GenerateRandom();
            GameWorldController.PointCameraAtHomePositionForPlayer(Player.Players[humanPlayerIndex], true);
        }
        
        /// <summary>
        /// Founds a capital for each active, non-bandit player, taking positions from the group
        /// that matches the player's "Herders" tag.
        /// </summary>
        private static void InitPlayersForCustomGame(MapGenerator.GeneratedMapData mapData) {
        	List<SPos>[] startingPositions = FindStartingPositions(mapData);
        	
        	// Takes the first description with Level 0 in the dictionary's enumeration order.
        	SettlementDescription setLvOneDesc = null;
        	foreach (SettlementDescription desc in SettlementDescription.Models.Values) {
        		if (desc.Level == 0) {
				setLvOneDesc= desc;
				break;
        		}
        	}
        	
        	MyDebug.Assert(setLvOneDesc != null, "Settlements", "No settlement description found for culture");
        	
        	foreach (Player p in Player.Players) {
        		if (!p.Active || p.Faction.IsBandit) continue;
        		//determine starting position index
        		int index = p.Faction.Tags.ContainsKey("Herders") ? 1 : 0;
        		
        		// Removing the taken spot means the next player in the same group picks from the
        		// remaining positions only.
        		SPos pos = FindPreferredStartingPosition(startingPositions[index], p);
        		startingPositions[index].Remove(pos);//we aren't gonna need it again
        		
        		Settlement s = SettlementHelper.PlaceSettlementAt(setLvOneDesc, pos, p);
        		string name = NameSet.GetName(p.Faction.NameSetName);
        		if (name == null) {
        			// The fallback name counts the settlements in Settlement.Settlements whose
        			// Founder is this player.
        			int numPlayerSettlements = Neutronium.Utils.Count(Settlement.Settlements, x => x.Founder == p);
        			name = "New Town " + numPlayerSettlements;
        		}
				s.Name = name;

				//finish setting up the settlement
				int startingPop = 10;
				s.PopManager.AddPopulation(startingPop);
				// Pastoral players receive flocks scaled to the 10 starting population and, per
				// the check below, no starting farms.
				if (p.Capabilities.Has(CapabilityType.Pastoralism)) {
					int flocks = SettlementHelper.FlocksPerSettlerPop(p, startingPop);
					s.PopManager.AddFlocks(flocks);
				}
				
				// The capital is set before the unrest update, and the explored region is a radius
				// of 10 around the settlement square.
				p.ChangeCapital(s);
				s.Unrest.UpdateAfterFounding();
				p.Knowledge.SetExploredRegion(s.Square, 10);
				
				//give this starting settlement farms to split between subsistence and trade
				const int baseFarms = 5;
				if (!p.Capabilities.Has(CapabilityType.Pastoralism)) AddFarms(s, baseFarms);
				
				// The settler and the leader are both placed next to gate 1 of the settlement.
				AddSettler(p, s);
				AddFactionLeader(p, s);
                }
        }
        
        /// <summary>
        /// Returns the first position whose climate ID equals the faction's preferred climate name,
        /// otherwise the first position in the list, so the list must not be empty.
        /// </summary>
        private static SPos FindPreferredStartingPosition(List<SPos> startingPositions, Player p) {
        	string preferredClimateName = p.Faction.PreferredClimateName;
        	foreach (SPos pos in startingPositions) {
        		ClimateType c = SMap.Current.GetClimate(pos);
        		if (c.ID == preferredClimateName) return pos;
        	}
        	
        	return startingPositions[0];
        }
        
        /// <summary>
        /// Uses the same player filter as InitPlayersForCustomGame, so the counts match the number
        /// of capitals that will be founded in each group.
        /// </summary>
        private static List<SPos>[] FindStartingPositions(MapGenerator.GeneratedMapData mapData) {
        	int numFarmingPositionsNeeded = 0;
        	int numHerdingPositionsNeeded = 0;
        	foreach (Player p in Player.Players) {
        		if (!p.Active || p.Faction.IsBandit) continue;
        		if (p.Faction.Tags.ContainsKey("Herders")) numHerdingPositionsNeeded++;
        		else numFarmingPositionsNeeded++;
        	}
        	
        	List<SPos>[] trialPositions = new List<SPos>[2];
        	trialPositions[0] = new List<SPos>();
        	trialPositions[1] = new List<SPos>();
        	
        	int farmerPosIndex = 0;
        	int herderPosIndex = 0;
        	// Greedy pass: farmer candidates are tried in list order, and each is accepted only if
        	// it is far enough from every spot already chosen in either group.
        	while (trialPositions[0].Count < numFarmingPositionsNeeded && farmerPosIndex < mapData.FarmerSettlementPositions.Count) {
        		SPos pos = mapData.FarmerSettlementPositions[farmerPosIndex++];
        		if (FarEnoughFromOtherStartPositions(pos, trialPositions)) trialPositions[0].Add(pos);
        	}
        	
        	//herders should be prefer to take positions in herder land-- if there are extra, fill them in with farmer positions
        	while (trialPositions[1].Count < numHerdingPositionsNeeded && herderPosIndex < mapData.HerderSettlementPositions.Count) {
        		SPos pos = mapData.HerderSettlementPositions[herderPosIndex++];
        		if (FarEnoughFromOtherStartPositions(pos, trialPositions)) trialPositions[1].Add(pos);
        	}
        	
        	// farmerPosIndex carries on from where the farming pass stopped, so no farmer
        	// candidate is tried twice.
        	while (trialPositions[1].Count < numHerdingPositionsNeeded && farmerPosIndex < mapData.FarmerSettlementPositions.Count) {
        		SPos pos = mapData.FarmerSettlementPositions[farmerPosIndex++];
        		if (FarEnoughFromOtherStartPositions(pos, trialPositions)) trialPositions[1].Add(pos);
        	}
        	
        	if (trialPositions[0].Count < numFarmingPositionsNeeded || trialPositions[1].Count < numHerdingPositionsNeeded) {
        		// When either group falls short, the partial lists go to
        		// AddEmergencyStartPositions and the improvement loop below is skipped.
        		return AddEmergencyStartPositions(trialPositions, numFarmingPositionsNeeded, numHerdingPositionsNeeded);
        	}
        	
        	// These pools hold the candidates not in use. A herder-group spot is removed from both
        	// pools because it may have come from either list.
        	List<SPos> nonFarmingApts = new List<SPos>(mapData.FarmerSettlementPositions);
        	List<SPos> nonHerdingApts = new List<SPos>(mapData.HerderSettlementPositions);
        	foreach (SPos pos in trialPositions[0]) nonFarmingApts.Remove(pos);
        	foreach (SPos pos in trialPositions[1]) {
        	    nonFarmingApts.Remove(pos);
        	    nonHerdingApts.Remove(pos);
        	}
        	
        	// The improvement loop runs at most this many rounds, replacing one position per
        	// round.
        	const int iterations = 100;
        	
        	// A working copy in which alternatives are tried. trialPositions itself changes only
        	// when a swap is accepted.
        	List<SPos>[] bestPositionOptions = new List<SPos>[] {
        		new List<SPos>(trialPositions[0]), new List<SPos>(trialPositions[1])
        	};
        	
        	int[][] bestRatings = ScorePositions(trialPositions, mapData);
        	
        	for (int i=0; i < iterations; i++) {
        		// Each round finds the lowest-rated position across both groups. With strict
        		// less-than, the first of several equal ratings is chosen.
        		int worstPosIndex = -1;
        		int worstRating = int.MaxValue;
        		int worstPositionIndexArray = 0;
        		
        		int currTotalRating = 0;
        		
        		for (int positionIndexArray = 0; positionIndexArray < 2; positionIndexArray++) {
	        		for (int positionIndex = 0; positionIndex < trialPositions[positionIndexArray].Count; positionIndex++) {
	        			int posRating = bestRatings[positionIndexArray][positionIndex];
	        			currTotalRating += posRating;
	        			if (posRating < worstRating) {
	        				worstRating = posRating;
	        				worstPosIndex = positionIndex;
	        				
	        				worstPositionIndexArray = positionIndexArray;
	        			}
	        		}
        		}
        		
        		//try replacing this pos
        		
        		List<SPos> availableAlternatives = new List<SPos>();
        		// A farming slot may only be replaced from the farmer pool. A herder slot tries
        		// herder candidates first, then farmer candidates.
        		if (worstPositionIndexArray == 0) {
        			availableAlternatives.AddRange(nonFarmingApts);
        		} else {
        			availableAlternatives.AddRange(nonHerdingApts);
        			availableAlternatives.AddRange(nonFarmingApts);
        		}
        		
        		SPos worstPos = trialPositions[worstPositionIndexArray][worstPosIndex];
        		
        		int altIndex = 0;
        		
        		while (altIndex < availableAlternatives.Count) {
	        		SPos alternative = availableAlternatives[altIndex++];
	        		
	        		// The check still includes the position being replaced, so an alternative
	        		// within the minimum separation of it is skipped.
	        		if (!FarEnoughFromOtherStartPositions(alternative, trialPositions)) continue;
	        		
	        		// A rejected alternative stays in this slot of the working copy until the next
	        		// one overwrites it.
	        		bestPositionOptions[worstPositionIndexArray][worstPosIndex] = alternative;//swap in alternative
	        		
	        		// The whole set is rescored because moving one spot changes the credits and
	        		// spacing bonuses of its neighbours.
	        		int[][] altScores = ScorePositions(bestPositionOptions, mapData);
	        		
	        		int altScoreSum = 0;
	        		int altMinCityValue = int.MaxValue;
	        		
	        		for (int tp = 0; tp <= 1; tp++) {
	        			for (int p = 0; p < trialPositions[tp].Count; p++) {
	        				int res = altScores[tp][p];
	        				altScoreSum += res;
	        				if (res < altMinCityValue) altMinCityValue = res;
	        			}
	        		}
	        		
				// The swap is accepted only if the new lowest score of the whole set beats the old
				// worst rating, so each accepted swap raises the minimum.
				if (altMinCityValue > worstRating) {
	        			//update list of what apts are available.
	        			bestRatings = altScores;
	        			trialPositions[worstPositionIndexArray][worstPosIndex] = alternative;
	        			nonFarmingApts.Remove(alternative);
	        			nonHerdingApts.Remove(alternative);
	        			//shuffle the worst city option back into the remaining (available) options, based on the location
	        			if (SMap.Current.GetTerrain(worstPos).IsInitiallyFarmableWithAgriculture) nonFarmingApts.Add(worstPos);
	        			else nonHerdingApts.Add(worstPos);
	        			break;
	        		}
        		}
        		// Reaching the end of the alternatives ends the search.
        		if (altIndex == availableAlternatives.Count) break;//this position is as good as it gets.
        	}
        	
        	return trialPositions;
        }
        
        /// <summary>
        /// Returns scores parallel to the two position lists. Each trial position earns credit from
        /// the unused candidates nearest to it, plus a bonus for its own distance to the other
        /// trial positions.
        /// </summary>
        private static int[][] ScorePositions(List<SPos>[] trialPositions, MapGenerator.GeneratedMapData mapData) {
        	int[][] scores = new int[2][];
        	scores[0] = new int[trialPositions[0].Count];
        	scores[1] = new int[trialPositions[1].Count];
        	
        	//ultimately the scores should make the max number of farmer cities while maximizing the number of herder cities- I think.
        	
        	//first we get all the positions we're going to be testing- herders are in the second array
        	List<SPos> allTrialPositions = new List<SPos>(trialPositions[0]);
        	allTrialPositions.AddRange(trialPositions[1]);
        	
        	// Farmer candidates come first, which is how the index test below tells herder
        	// candidates apart.
        	List<SPos> allPossiblePositions = new List<SPos>(mapData.FarmerSettlementPositions);
        	allPossiblePositions.AddRange(mapData.HerderSettlementPositions);
        	
        	//first, determine a score for each position from how far away it is from everything else
        	for (int i=0; i < allPossiblePositions.Count; i++) {
        		SPos pos = allPossiblePositions[i];
        		// Candidates closer than the minimum settlement separation to any trial position
        		// are skipped.
        		if (!FarEnoughFromOtherStartPositions(pos, trialPositions)) continue;
        		
        		int closestPosIndex = -1;
        		int closestDistance = int.MaxValue;
        		
        		//we should also record that this spot has nearby competition-- in case both spots are equal
        		bool nearbyCompetition = false;
        		
        		for (int j = 0; j < allTrialPositions.Count; j++) {
        			SPos pos2 = allTrialPositions[j];
        			
        			int distance = pos2.Distance(pos);
        			if (distance < closestDistance) {
        				// When a new closest is found, competition is kept if the previous closest
        				// was within a third further. For example, a previous closest of 12 and a
        				// new one of 10 gives 12 < 13, which sets the flag.
        				nearbyCompetition = closestDistance < distance + distance/3;
        				closestDistance = distance;
        				closestPosIndex = j;
        			} else if (distance < closestDistance + closestDistance/3) {
        				nearbyCompetition = true;
        			}
        		}
        		
        		//spots too far from every trial position are ignored
        		if (closestDistance < 30) {
        			//closer should give a higher rating-- we want to buff
        			int score = 10;
        			// Worked case: a candidate at distance 9 with another trial position at 11 has
        			// competition, since 11 < 9 + 3. It scores 10 × 2 / 2 = 10.
        			if (closestDistance < 12) score *= 2;//if it's really close to a trial position, it's really good.
        			if (nearbyCompetition) score /= 2;//if it's also got competition nearby, it's less good.
        			bool herdingApt = i >= mapData.FarmerSettlementPositions.Count;//anything past this is a herding apt.
        			if (closestPosIndex < trialPositions[0].Count) {
        				// A farming slot is credited only by farmer candidates, while a herder
        				// slot is credited by candidates of either kind.
        				if (!herdingApt) scores[0][closestPosIndex] += score;
        			} else {
        				scores[1][closestPosIndex - trialPositions[0].Count] += score;
        			}
        		}
        	}
        	
        	//second, we also want to buff apts that themselves are farther away from other things.
        	for (int i=0; i < allTrialPositions.Count; i++) {
        		SPos pos = allTrialPositions[i];
        		
        		//determine how close the nearest other trial position is (which need not be of the same culture-- it just needs to be far away)
        		int closestDistance = int.MaxValue;
        		for (int j=0; j<allTrialPositions.Count; j++) {
        			if (i == j) continue;
        			int distance = pos.Distance(allTrialPositions[j]);
        			if (distance < closestDistance) closestDistance = distance;
        		}
        		
        		// The distance is capped at 16, so 16 or more scores 16 × 16 / 5 = 51 and 10
        		// scores 20. A lone trial position keeps int.MaxValue and gets the cap.
        		if (closestDistance > 16) closestDistance = 16;
        		int score = closestDistance * closestDistance / 5;//max score of 51
        		
        		if (i < trialPositions[0].Count) {
        			scores[0][i] += score;
        		} else {
        			scores[1][i - trialPositions[0].Count] += score;
        		}
        	}
        	
        	return scores;
        }
        
        /// <summary>
        /// Checks both groups. The comparison is strict, so a position exactly at the minimum
        /// separation counts as far enough.
        /// </summary>
        private static bool FarEnoughFromOtherStartPositions(SPos pos, List<SPos>[] trialPositions) {
        	if (trialPositions[0].Exists(x => x.Distance(pos) < SettlementRules.MinSettlementSeparation)) return false;
        	if (trialPositions[1].Exists(x => x.Distance(pos) < SettlementRules.MinSettlementSeparation)) return false;
        	return true;
        }
        
        private static void AddFactionLeader(Player p, Settlement newSet) {
			// Gate index 1 must exist. The leader stands one X step left of that gate's outside
			// tile, beside the settler placed on the tile itself.
			SettlementDescription.Gate g = newSet.SettlementDescription.Gates[1];
			SPos p1 = newSet.Square.GetOffsetPosition(g.OutsideXOffset, g.OutsideYOffset);
			p1.X--;
			GameHelper.AddNewRandomLeaderAt(p, true, false, Leader.NewLeaderAbilities.NewCharacter, p1);
        }
        
        private static void AddSettler(Player p, Settlement newSet) {
			UnitType settlerUnitType = null;
			// Picks the first unit type, in dictionary order, that can found settlements and whose
			// static and current requirements the player meets.
			foreach (UnitType type in UnitType.Types.Values) {
				if (type.Has(CapabilityType.FoundSettlement)
					&& type.StaticRequirements.Met(p)
					&& type.Requirements.Met(p)) {
					settlerUnitType = type;
					break;
				}
			}
			// With no such unit type, only a warning is logged and no settler is created.
			if (settlerUnitType == null) {
				MyDebug.Warning("Units", p.ToString() + " has no settler unit available");
				return;
			}
			SettlementDescription.Gate g = newSet.SettlementDescription.Gates[1];
			SPos next_pos = newSet.Square.GetOffsetPosition(g.OutsideXOffset, g.OutsideYOffset);
			StackHelper.CreateUnit(p, next_pos, settlerUnitType, newSet.UniqueID, 1);
        }

        private static void AddFarms(Settlement newSet, int farmsNeeded) {
        	int added = 0;
        	
        	//for now, just add in farms until the required amount is met.
        	
        	int range = 1;//starting range
        	// Searches rings of range 1, 2 and 3 around the settlement, taking each hex with
        	// agricultural farmland that allows a Farm improvement. The search gives up after
        	// range 3 even if fewer farms were placed.
        	while (added < farmsNeeded) {
        		List<SPos> hexesToSearch = newSet.Square.GetHexesAtRange(range,SMap.CurWidth,SMap.CurHeight);
        		foreach (SPos hex in hexesToSearch) {
				TerrainType terrain = SMap.Current.GetTerrain(hex);

					if (terrain.IsInitiallyFarmableWithAgriculture) {
						TerrainType.ImprovementPotential potential =
							terrain.AllowedImprovements.Find(
								delegate(TerrainType.ImprovementPotential x) {
									return x.ImprovementType == TerrainImprovement.Type.Farm;
								});
							
						if (potential != null) {
							newSet.AddExternalImprovement(hex, potential);
							added++;
							// Leaves the current ring; the while condition then ends the search.
							if (added >= farmsNeeded) break;
						}
					}
        		}
        		range++;
        		if (range > 3) break; //just in case there's not enough space
        	}
        }
        
        /// <summary>
        /// Farmer candidates go to the nearest capital among all players, while herder candidates
        /// go only to the nearest pastoral player. The hint array is indexed by each player's
        /// Index.
        /// </summary>
        private static void SetAIHintsForSettlementLocations(MapGenerator.GeneratedMapData mg) {
        	List<SPos>[] aiHintsPerPlayerIndex = new List<SPos>[Player.Players.Count];
        	for (int i=0; i < Player.Players.Count; i++) {
        		aiHintsPerPlayerIndex[i] = new List<SPos>();
        	}
        	
        	foreach (SPos pos in mg.FarmerSettlementPositions) {
        		Player closest = FindClosestCapitalPlayer(pos, Player.Players);
        		if (closest != null) {
        			//specifically exclude starting cities & those 50 or more away
        			int distance = pos.Distance(closest.Capital.Square);
        			// Distance 0 is the capital's own spot, and candidates 50 or more away get no
        			// owner.
        			if (distance == 0 || distance >= 50) continue;
        			aiHintsPerPlayerIndex[closest.Index].Add(pos);
        		}
        	}
        	
        	List<Player> herders = Player.Players.FindAll(x => x.Capabilities.Has(CapabilityType.Pastoralism));
        	
        	foreach (SPos pos in mg.HerderSettlementPositions) {
        		Player closest = FindClosestCapitalPlayer(pos, herders);
        		if (closest != null) {
        			//specifically exclude starting cities & those 50 or more away
        			int distance = pos.Distance(closest.Capital.Square);
        			if (distance == 0 || distance >= 50) continue;
        			aiHintsPerPlayerIndex[closest.Index].Add(pos);
        		}
        	}
        	
        	foreach (Player p in Player.Players) {
        		// Only players given at least one hint have FoundingLocations replaced, so the
        		// others keep their earlier value.
        		if (aiHintsPerPlayerIndex[p.Index].Count > 0)
        			p.Faction.AIHints.FoundingLocations = aiHintsPerPlayerIndex[p.Index];
            	}
        	}
        	
        /// <summary>
        /// Players without a capital are ignored. On equal distances the earlier player in the list
        /// wins, and null comes back when no player has a capital.
        /// </summary>
        private static Player FindClosestCapitalPlayer(SPos pos, List<Player> playerList) {
        	Player closest = null;
        	int closestdistance = int.MaxValue;
        	foreach (Player p in playerList) {
        		if (p.Capital == null) continue;
        		int distance = p.Capital.Square.Distance(pos);
        		if (distance < closestdistance) {
        			closestdistance = distance;
        			closest = p;
        		}
        	}
        	return closest;
        }
	    #endregion
    }
}
