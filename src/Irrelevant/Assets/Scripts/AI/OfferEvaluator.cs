using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Neutronium;

namespace Irrelevant.Assets.Scripts.AI
{
	public static class OfferEvaluator
	{

		public const float DefaultDiscountRate = 0.9f;

		#region public methods
		#region Value of negotiation item methods
		public static float CostToGiveItem(NegotiationItem ni, Player valuingPlayer, bool useRelationship)
		{
			if (ni is NegotiationSinglePayment)
			{
				return CostOfGivingSinglePayment(ni as NegotiationSinglePayment, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationRegularPayment)
			{
				return CostOfGivingRegularPayment(ni as NegotiationRegularPayment, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationMakePeace)
			{
				return CostOfGivingPeace(ni as NegotiationMakePeace, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationNonAggression)
			{
				return CostOfGivingNonAggression(ni as NegotiationNonAggression, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationDefensiveAlliance)
			{
				return CostOfGivingDefensiveAlliance(ni as NegotiationDefensiveAlliance, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationAttackPlayer)
			{
				return CostOfGivingAttackPlayer(ni as NegotiationAttackPlayer, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationBecomeVassal)
			{
				return CostOfGivingBecomeVassal(ni as NegotiationBecomeVassal, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationRecognizeEmperor)
			{
				return CostOfGivingRecognizeEmperor(ni as NegotiationRecognizeEmperor, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationRevealCapital)
			{
				return CostOfGivingRevealCapital(ni as NegotiationRevealCapital, valuingPlayer, useRelationship);
			}
			MyDebug.Warning("Diplomacy", "Unrecognized Negotiation Item valued as 0" + ni);
			return 0f;
		}

		public static float ValueOfReceivedItem(NegotiationItem ni, Player valuingPlayer, bool useRelationship)
		{
			if (ni is NegotiationSinglePayment)
			{
				return ValueOfReceivingSinglePayment(ni as NegotiationSinglePayment, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationRegularPayment)
			{
				return ValueOfReceivingRegularPayment(ni as NegotiationRegularPayment, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationMakePeace)
			{
				return ValueOfReceivingPeace(ni as NegotiationMakePeace, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationNonAggression)
			{
				return ValueOfReceivingNonAggression(ni as NegotiationNonAggression, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationDefensiveAlliance)
			{
				return ValueOfReceivingDefensiveAlliance(ni as NegotiationDefensiveAlliance, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationAttackPlayer)
			{
				return ValueOfReceivingAttackPlayer(ni as NegotiationAttackPlayer, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationBecomeVassal)
			{
				return ValueOfReceivingBecomeVassal(ni as NegotiationBecomeVassal, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationRecognizeEmperor)
			{
				return ValueOfReceivingRecognzieEmperor(ni as NegotiationRecognizeEmperor, valuingPlayer, useRelationship);
			}
			if (ni is NegotiationRevealCapital)
			{
				return ValueOfReceivingRevealCapital(ni as NegotiationRevealCapital, valuingPlayer, useRelationship);
			}
			MyDebug.Warning("Diplomacy", "Unrecognized Negotiation Item valued as 0" + ni);
			return 0f;
		}
		#endregion
		#region Compound Value methods
		// note: don't use an int to calculate the DiscountedValue, because it may occassionally be useful to have an payment over a smaller at the same value, if it is within a turn discounting rate (earlier being considered worth more)
		// discounts the value of an amount over a number of turns by the discount rate (given as a fraction).
		public static float DiscountedValue(float amount, int turns, float discountRate)
		{
			// Geometric series sum amount*(1 + r + ... + r^(turns-1)); e.g. amount 10, 3 turns,
			// rate 0.9 gives 10*(1-0.729)/0.1 = 27.1. A rate of exactly 1 divides zero by zero, so
			// callers keep the rate below 1.
			float rv = (1 - Mathf.Pow(discountRate, turns)) / (1 - discountRate);
			rv *= amount;
			return rv;
		}

		// returns the value of being a minister (not patriot) of the player
		public static float BaseValue(Player p)
		{
			float rv = p.ExpectedIncome();
			if (p.Money > 0)
			{
				rv += p.Money / 10;
			}
			return rv;
		}

		// max amount of turns to a treaty with a player
		public static int MaxTurnsToTreaty(Player player, Player p)
		{
			float trust = player.AIPlayer.AIRelations.GetTrust(p);
			// don't trust enough to make a permanent treaty - AI's should never make a permanent non-ag with an enemy (who they don't at least somewhat trust) - they should at least put in the effort to try to find a new enemy
			if (trust < 0)
			{
				// Trust -1 gives 0 turns, 0 gives 15, 1 gives 45; the cast truncates, so -0.5
				// gives 7.
				return (int)(15 + 15 * trust);
			}
			else
			{
				return (int)(15 + 30 * trust);
			}
		}

		// estimates how good a peace treaty would be if the victim federation signed it immediately
		public static float ValuePeace(Player victim, Player aggresssor, int agreeTurns)
		{
			// Zero turns of peace are worth nothing and skip the settlement walk.
			if (agreeTurns == 0)
			{
				return 0f;
			}
			// if the player is in crush mode, the aggressor doesn't need to make peace - he is going to crush (destroy) the victim federation
			if (victim.AIPlayer.AIRelations.GetStance(aggresssor) == DiplomaticStance.Crush)
			{
				return 0f;
			}
			// the aggressor's strength (military plus economy over 4)
			float aggressorStrength = IntellManager.GetMilitaryStrength(aggresssor);
			aggressorStrength += IntellManager.GetEconomicStrength(aggresssor) / 4;
			// Tested before dividing by enemy counts; the split below can still bring it near 0.
			if (aggressorStrength == 0)
			{
				// a lot of the calculations won't work if there is no aggressor strength, since the peace won't be worth anything
				return 0f;
			}
			// the victim's strength
			float victimStrength = IntellManager.GetMilitaryStrength(victim);
			victimStrength += IntellManager.GetEconomicStrength(victim) / 4;
			// each player divides his strength by the number of enemies he has, since he has to divide his forces
			if (aggresssor.Relations.AtWar(victim))
			{
				// When already at war, the victim is already among the aggressor's enemies, so no
				// +1 is needed; otherwise the +1 counts the war this peace would avert and also
				// keeps the divisor above zero.
				aggressorStrength = aggressorStrength / aggresssor.Relations.GetNumberOfActiveEnemies();
				victimStrength = victimStrength / victim.Relations.GetNumberOfActiveEnemies();
			}
			else
			{
				aggressorStrength = aggressorStrength / (aggresssor.Relations.GetNumberOfActiveEnemies() + 1);
				victimStrength = victimStrength / (victim.Relations.GetNumberOfActiveEnemies() + 1);
			}
			// the total value of all the captured settlements
			float valueOfCapturedSettlements = 0;
			// the square of the centroid of the settlements captured settlements - will be used to calculate the average
			SPos centroidSquare = new SPos(0, 0);
			float averageSettlementStrength = 0;
			int numSettlements = 0;
			// go through all the settlements the victim can control, by going through all the threats to his settlements
			foreach (Settlement settlement in victim.AIPlayer.IntellManager.SettlementsUnderThreatFrom(aggresssor))
			{
				float defenseValue = AIValuer.GetDefenseValueGarrisonAndWalls(settlement);
				// add on the value for settlements the victim can defend on his own
				if (defenseValue < aggressorStrength)
				{
					// value this as the value to the victim of having the settlement
					valueOfCapturedSettlements += AIValuer.ValueOfSettlement(settlement);
					averageSettlementStrength += AIValuer.GetDefenseValueGarrisonAndWalls(settlement);
					centroidSquare += settlement.Square;
					numSettlements++;
				}
			}
			// Settlements were counted only when their defence was below the aggressor's split
			// strength, so numSettlements can be 0 even when threats exist.
			if (numSettlements == 0)
			{
				// A small fixed value when nothing threatened is weaker than the aggressor, so the
				// averages below never divide by zero.
				return 10f;
			}
			// calculate the averages
			averageSettlementStrength /= numSettlements;
			centroidSquare /= numSettlements;
			int sumDistance = 0;
			// take the sum over all the captured settlements of the distance from the centroid (to determine how many turns it will take for the victim to recapture the farthest)
			foreach (Settlement settlement in victim.AIPlayer.IntellManager.SettlementsUnderThreatFrom(aggresssor))
			{
				float defenseValue = AIValuer.GetDefenseValueGarrisonAndWalls(settlement);
				// add on the value for settlements the victim can defend on his own
				if (defenseValue < aggressorStrength)
				{
					int z = centroidSquare.Distance(settlement.Square);
					sumDistance += z;
				}
			}
			// take the average of the settlements minus one (because the settlement that is already your is the farthest one and is distance 0 away)
			// this formula has the advantage that if you are three turns away from your two settlements captured with a strength of 20 and 100, if the hostiles have 40 you'll only be two turns away by it
			// recalculation when hostiles go to 60 - 1 + 2 / 2 = 1.5 turns away
			int averageTurns = numSettlements > 1 ? sumDistance / (numSettlements - 1) : 0;
			// the victim's recapture rate is the percentage of his capture capability being used up by one settlement - something that can be taken at one times the aggressor's strength will be five times the recapture capability of something that could be taken at 1/5 the aggressor's strength
			float recaptureRate = aggressorStrength / (victimStrength + averageSettlementStrength);
			// this is the percentage a turn of strength to capture settlements of the victim - one settlement can be captured per five turns, divided by the percentage each settlement needs a garrison the recapture rate
			float captureRate = recaptureRate * .20f;
			// this is the lag in capturing each settlement - 4 means sending a garrison takes four turns - there is also a lag in having to march back to the capital, which currently is a guess
			int captureLag = 4;
			// e.g. 9 average turns at a lag of 4 gives 3 send rounds; the clamp to 1 keeps 0
			// average turns from zeroing the divisor.
			int numberOfSendTurns = Utils.DivideRoundingUp(averageTurns, captureLag);
			Utils.ClampMin(ref numberOfSendTurns, 1);
			captureRate /= numberOfSendTurns;
			// number of turns the victim can just capture settlements for - the aggressor could take all the settlements twice over without pulling back in this time
			int numberOfCaptureTurns = (int)(numSettlements / captureRate);
			Utils.ClampMin(ref numberOfCaptureTurns, 1);
			// if the peace is actually a better deal than this, the actual number of capture turns will be put in
			if (agreeTurns > 0 && agreeTurns < numberOfCaptureTurns)
			{
				numberOfCaptureTurns = agreeTurns;
			}
			// this is the value of the captured settlements, since the square root (and degrees above) will push it down (turns add more to the value than having more settlemeents at that time)
			float rv = valueOfCapturedSettlements * Mathf.Sqrt(agreeTurns);
			rv /= 20;
			// take the settlement capture rate to some power to calculate the fraction of the settlements actually captured at the time the treaty ends
			for (int i = 0; i < numberOfCaptureTurns - 1; i++)
			{
				// Each capture turn past the first keeps 81% of the value, so after 5 capture
				// turns the value is multiplied by 0.81^4, about 0.43.
				rv *= .80999994f;
			}
			return rv;
		}
		#endregion
		#region Asset Value methods
		// the value of receiving a regular payment that decreases in amount per turn gone up to a max number of turns
		// this is returned so it can be fed into compounded values
		// the discount rate is a fraction 0..1, which makes having the same amount count less and less each turn. 0 is all weight on the present, > 1 means that the payment is more highly valued going farther into the future.
		// DefaultDiscountRate is typically around .90.
		// player is AI's player. Bigger payments from enemies and people he doesn't trust is more valuable. Maxturns and discount factor decrease based on trust. Maxturns goes from 50 to 15 depending on trust level (which ranges from -1..1)
		// giver is the player giving the payment the AI would be receving
		public static float ValueOfReceivingRegularPayment(Player valuingPlayer, Player giver, int amountPerTurn, int numTurns, bool useRelationship)
		{
			float discountRate = DefaultDiscountRate;
			// max turns are 15 to 50
			int valueingPlayerMaxTurns = 50;
			// Without the relationship, full trust is assumed, giving the 0.9 rate over 50 turns.
			float trust = useRelationship ? valuingPlayer.AIPlayer.AIRelations.GetTrust(giver) : 1f;
			if (trust > 0)
			{
				// discount rates go from 84..90
				discountRate -= (1 - trust) * .1f;
				// 110 / 2 -> 55 turns going down
				valueingPlayerMaxTurns = 15 + (int)(trust * 35);
			}
			else
			{
				// at greater than treaty trust, reduce by up to an additional .2, so may be 10..84 at this level
				discountRate -= .1f + -trust * .2f;
				// Keeps the rate from going negative, which would make the discounted sum
				// alternate in sign.
				discountRate = Mathf.Max(0f, discountRate);
				// < 15 (the low treaty trust level) is only up to 30 turns until it is worthless, 
				valueingPlayerMaxTurns = 15 + (int)(trust * 30);
				valueingPlayerMaxTurns = Mathf.Max(1, valueingPlayerMaxTurns);
			}
			int effectiveNumberTurns = numTurns;
			// Zero turns means an open-ended payment, valued up to the trust-based cap.
			if (effectiveNumberTurns == 0 || effectiveNumberTurns > valueingPlayerMaxTurns)
			{
				effectiveNumberTurns = valueingPlayerMaxTurns;
			}

			float rv = DiscountedValue(amountPerTurn, effectiveNumberTurns, discountRate);
			return rv;
		}
		// what's the value of getting the location of the giver's capital
		public static float ValueOfReceivingCapitalLocation(Player valuingPlayer, Player giver, bool useRelationship)
		{
			if (giver.Capital == null)
			{
				return 0f;
			}
			// Capitals the valuing player has already explored add nothing.
			if (valuingPlayer.Knowledge.Explored(giver.Capital.Square))
			{
				// note, really should be 0, but there are probably bugs
				return 0f;
			}
			// only value this so much, so there'll be an interesting decision to make whether for a sale of the capital location to be worth it. Other things could be worth more.
			float rv = 100f;
			// compare it to each players's economies, since if the enemy doesn't have ships and you don't have ships it doesn't matter as much that he knows where your capital is!
			int valuingPlayerEconomyStrength = IntellManager.GetEconomicStrength(valuingPlayer);
			// let it cost a bit unless there is really no economy (for now I've set it so you'll always pay at least a little)
			if (rv > valuingPlayerEconomyStrength / 10)
			{
				rv = valuingPlayerEconomyStrength / 10;
			}
			int giverEconomyStrength = IntellManager.GetEconomicStrength(giver);
			if (rv > giverEconomyStrength / 10)
			{
				rv = giverEconomyStrength / 10;
			}
			return rv;
		}

		#endregion
		#endregion

		#region private methods

		// evaluate the cost 
		private static float CostOfGivingRevealCapital(NegotiationRevealCapital negotiationRevealCapital, Player valuingPlayer, bool useRelationship)
		{
			return 0f;
		}

		private static float CostOfGivingRecognizeEmperor(NegotiationRecognizeEmperor negotiationRecognizeEmperor, Player valuingPlayer, bool useRelationship)
		{
			float cost = BaseValue(valuingPlayer);
			return cost;
		}

		private static float CostOfGivingBecomeVassal(NegotiationBecomeVassal nbv, Player valuingPlayer, bool useRelationship)
		{
			Player receiver = nbv.Receiver;
			float cost = BaseValue(valuingPlayer);
			if (valuingPlayer.Relations.IsVassal)
			{
				// Assumes OverlordIndex is a valid index into Player.Players whenever IsVassal is
				// true.
				Player overlord = Player.Players[valuingPlayer.Relations.OverlordIndex];
				/// guesestimate of how much I'd have to pay to get peace with my overlord - this wouldn't get rid of different enmittes towards different overlords
				float valueOfOverlordPeace = ValuePeace(valuingPlayer, overlord, 100);
				cost += valueOfOverlordPeace;
			}
			else
			{
				// just add a little bit more so that not being a vassal is better, all other things being equal
				cost += cost / 2f;
			}
			// tribute from the enemy clears most of this out - essentially you might be able to give it to him
			cost -= ValueOfReceivingDefensiveAlliance(valuingPlayer, receiver, 50, false);

			if (cost < 0f)
			{
				cost = 0f;
			}
			return cost;
		}


		private static float CostOfGivingAttackPlayer(NegotiationAttackPlayer nap, Player valuingPlayer, bool useRelationship)
		{
			Player receiver = nap.Target;
			RelationshipManager valuingPlayerRelations = valuingPlayer.AIPlayer.AIRelations;
			//opponent military strength
			int receiverMilitaryStrength = IntellManager.GetMilitaryStrength(receiver);
			//opponent economic strength
			int receiverEconomicStrength = IntellManager.GetEconomicStrength(receiver);
			// ar already at war, each of valuingPlayer enemies report half of their strength since they must split their fleet
			int receiverNumberEnemies = receiver.Relations.NumActiveEnemies();
			//my military strength
			int valuingPlayerMilitaryStrength = IntellManager.GetMilitaryStrength(valuingPlayer);
			//my economic strength ... it is more valuable to me to receive their economic strength, since it is mine
			int valuingPlayerEconomicStrength = IntellManager.GetEconomicStrength(valuingPlayer);
			// the valuing player divides military strength up between his enemies, since he will have to guard against both
			int valuingPlayerNumberEnemies = valuingPlayer.Relations.NumActiveEnemies();
			// what will the receiver's economy be in a few years? this allows valuingPlayer to start making an effort to get ready for the war
			int receiverBonus = (receiverEconomicStrength + receiverMilitaryStrength) / (receiverNumberEnemies + 1);
			// what would my economy be in a few years? this allows valuing player to get ready for the war if he wants
			int valuingPlayerBonus = (valuingPlayerEconomicStrength + valuingPlayerMilitaryStrength) / (valuingPlayerNumberEnemies + 1);
			float cost = receiverBonus - valuingPlayerBonus;
			// Both sides are split across their current enemies plus the new war; integer division
			// truncates each side before the 1.5 comparison.
			if (receiverMilitaryStrength / (receiverNumberEnemies + 1) > 1.5f * (valuingPlayerMilitaryStrength / (valuingPlayerNumberEnemies + 1)))
			{
				// it will have to divide his military strength between enemies, making it much less of a significant factor
				// well, actually, not that much less of a factor in either case, since it is probably easier to take out the Itegans who don't have spaceports along with his settllements
				cost *= 3;
			}
			cost *= 20;
			// The floor is five times the target's base value, applied before the stance scaling,
			// so the final cost can still fall below it.
			float lowestCost = BaseValue(nap.Receiver) * 5f;
			// if you think you're costing too little, then bump it up to this value
			if (cost < lowestCost)
			{
				// the is the value of one turns income of a faction member, times 5
				cost = lowestCost;
			}

			// Suppose someone makes you attack a former friend of yours - how much would you charge. Well, if you like the other a lot more than you like the victim, you'd charge a lot. If you don't like the attacker much, then you might not think it is unfair.
			// For now, ignore the victim's trust in you - it might be that if you really liked someone, you'd feel guilty about attacking his "friend." Instead, believe that what you are charging for is risk to your reputation in following questionable commands.
			DiplomaticStance stance = valuingPlayerRelations.GetStance(receiver);
			if (stance == DiplomaticStance.Attack || stance == DiplomaticStance.PrepareToAttack)
			{
				// if you know you're going to attack him, your natural inclination to attack the player is high, so you will get a much higher price for attacking him now
				cost = cost / 10.0f;
			}
			else if (stance == DiplomaticStance.Weaken)
			{
				// you really don't want to attack the player, and have a very special reason to do it, so this is more expensive
				cost = cost * .4f;
			}
			else
			{
				// the direct cost is how much you can be paid
				// if I don't really like that other player as much, no big deal for me to attack him, so I would charge less. If I do like the player a lot, charge more, there better be a lot of money in it. The basic idea is that if you don't like the person, you don't feel guilty about attacking him as much, so you're more likely to.
				if (useRelationship)
				{
					// boost the base so it doesn't drop to nothing when I like the other guy a lot
					float boost = 1;
					float liking = valuingPlayerRelations.GetLiking(receiver);
					if (liking < 0)
					{
						// Liking -1 gives 0.5, 0 gives 1, 1 gives 3; the boost stays at or above
						// 0.5.
						boost = .5f + (liking + 1) / 2;
					}
					else
					{
						boost = liking * 2 + 1;
					}
					cost *= boost;
				}
				// there is an indirect cost, since you want to be able to count on your friends. So, you'll offer more money to your friends to not ask for this than you'll take to do it, satisfy your own mind, and gain the money.
				int numFriends = 0;
				foreach (Player ap in valuingPlayerRelations.AttackThisTurn)
				{
					if (ap == nap.Receiver)
					{
						// The receiver counts as 5 in each list it appears in, other players as 1,
						// so one receiver in both lists adds 10.
						numFriends += 5;
					}
					else
					{
						numFriends++;
					}
				}
				foreach (Player ap in valuingPlayerRelations.PrepareToAttack)
				{
					if (ap == nap.Receiver)
					{
						numFriends += 5;
					}
					else
					{
						numFriends++;
					}
				}

				if (numFriends > 0)
				{
					// factor isn't enough to store up a lot of bad feelings here. You'll have to give everyone a fair amount
					cost += BaseValue(valuingPlayer) * numFriends;
				}

			}

			// base value is how much money you should get paid for each turn of ministerial pay. Friends is how many ministers you have that would want to get paid.
			return cost;
		}

		// cost of a defensive alliance. For now, they are always two players
		private static float CostOfGivingDefensiveAlliance(NegotiationDefensiveAlliance da, Player valuingPlayer, bool useRelationship)
		{
			// make sure you are the giver - then you don't have to worry about being the receiver
			Player ally = (da.Giver == valuingPlayer) ? da.Receiver : da.Giver;
			// if you are allying with another player you need their trust to maintain it for a long time, but medium term things aren't that big a deal
			int numTurns = da.NumTurns;
			// this is the effective number of turns, cutting off the max - if the trust levels are the same, you'd assume a defensive alliance to go for its full term 
			Utils.ClampMax(ref numTurns, 60);
			return CostOfGivingDefensiveAlliance(valuingPlayer, ally, numTurns, useRelationship);
		}

		// the value of a defense alliance is based on the number of turns you'd be allied, and the risk of war from others. There is little immediate cost of being allied, since the ally will only ask for help when he's at war.
		private static float CostOfGivingDefensiveAlliance(Player valuingPlayer, Player ally, int numTurns, bool useRelationship)
		{
			int allyStrength = IntellManager.GetEconomicStrength(ally) + IntellManager.GetMilitaryStrength(ally);
			List<Player> directAndIndirectVassal = ally.Relations.GetDirectAndIndirectVassalList();
			foreach (Player s in directAndIndirectVassal)
			{
				// include 1/3 of his vassals military and economic strength, in so far as they add to his war resources
				allyStrength += (IntellManager.GetEconomicStrength(s) + IntellManager.GetMilitaryStrength(s)) / 3;
			}
			// see what enemy powers the potential ally expects to get into a war with. After this turn, they are likely to hit his, and be added to his war partners
			int expectedEnemyStrength = 0;
			foreach (Player p in ally.AIPlayer.AIRelations.ExpectedToAttack)
			{
				// Only players not yet at war with either side add to the expected threat.
				if (!p.Relations.AtWar(ally) && !valuingPlayer.Relations.AtWar(p))
				{
					// find out which ones to leave out the others being alse - this is considered more of a non-aggression type help (Attacking National Alliance/World War)
					expectedEnemyStrength += IntellManager.GetEconomicStrength(p) + IntellManager.GetMilitaryStrength(p);
				}
			}
			// The ally's own strength is subtracted first, so an ally strong enough for its coming
			// wars costs nothing.
			expectedEnemyStrength -= allyStrength;
			Utils.ClampMin(ref expectedEnemyStrength, 0);
			float rv;
			// if he will not be fighting many more enemies, it is almost not worth it to me to ally with him, because it also reduces the risk of an attack from him. If his allied with him, that attack wont be worth as much.
			rv = expectedEnemyStrength * .5f;
			// e.g. 200 surplus enemy strength over 60 turns gives 200*0.5*3 = 300.
			rv *= numTurns / 20f;
			return rv;
		}

		// value of a NAP is the value of making peace, multiplied by the probability he'll attack you before the turns run out. The reward is started to be counted up after the turns to make peace run out.
		// note that this currently is only a bilateral non-aggression pact
		private static float CostOfGivingNonAggression(NegotiationNonAggression nna, Player valuingPlayer, bool useRelationship)
		{
			Player otherPlayer = nna.OtherPlayer(valuingPlayer);
			int numTurns = nna.NumTurns;
			// the NAP time is reduced by the turns they already aren't fighting
			numTurns -= valuingPlayer.Relations.TurnsToKeepPeace(otherPlayer);
			Utils.ClampMin(ref numTurns, 0);
			float cost = 0f;
			RelationshipManager valuingPlayerRelations = valuingPlayer.AIPlayer.AIRelations;
			if (valuingPlayerRelations.AttackThisTurn.Contains(otherPlayer) || valuingPlayerRelations.PrepareToAttack.Contains(otherPlayer))
			{
				// more costly to refuse a NAP when he is about to attack you!
				cost = ValuePeace(otherPlayer, valuingPlayer, nna.NumTurns);
				cost /= 3f;
				// even more costly to refuse when you're planning to attack him - tells him how he looks good to you - he might be able to use that!
				if (valuingPlayerRelations.PrepareToAttack.Contains(otherPlayer))
				{
					// Halving makes refusal cheaper here, despite the comment above.
					cost /= 2f;
				}
			}
			else
			{
				// no cost to refuse it
				cost = 0f;
			}
			return cost;
		}


		// cost of giving peace to a player - discounted based on liklihood to reach the turn and cost of peace if we were at war
		private static float CostOfGivingPeace(NegotiationMakePeace nmp, Player valuingPlayer, bool useRelationship)
		{
			float cost;
			//the giver is the victim if the offering player is the giver
			Player victim = (nmp.Giver == valuingPlayer) ? nmp.Receiver : nmp.Giver;
			// if the victim is offering peace, then the player will have to be offering significant terms to get it (previously this had had a div by 4 removed)
			if (valuingPlayer.AIPlayer.AIRelations.WantsPeace(victim))
			{
				cost = 0;
			}
			else
			{
				cost = ValuePeace(victim, valuingPlayer, nmp.NumTurns);
				cost /= 3f;
			}
			return cost;
		}

		// cost of giving a regular (often tech-related) payment
		private static float CostOfGivingRegularPayment(NegotiationRegularPayment ni, Player valuingPlayer, bool useRelationship)
		{
			// A near-1 rate barely discounts, so 10 per turn for 50 turns costs about
			// 10*(1-0.99^50)/0.01, roughly 395.
			float discountRate = .99f;
			int turns = ni.NumTurns;
			// Zero turns means an open-ended payment, costed up to the cap below.
			if (turns == 0)
			{
				turns = int.MaxValue;
			}
			// don't allow techs to be relevant for beyond 50 turns since there is a 50-66 turn minimum between tech breakthroughs
			Utils.ClampMax(ref turns, 50);
			float rv = DiscountedValue(ni.EditableAmount, turns, discountRate);
			return rv;
		}

		// cost of giving a single payment
		private static float CostOfGivingSinglePayment(NegotiationSinglePayment ni, Player valuingPlayer, bool useRelationship)
		{
			return ni.EditableAmount;
		}
		#endregion

		#region private methods for values of negotiation items

		// the value of receiving the location of the other players captial
		private static float ValueOfReceivingRevealCapital(NegotiationRevealCapital ni, Player valuingPlayer, bool useRelationship)
		{
			return ValueOfReceivingCapitalLocation(valuingPlayer, ni.Giver, useRelationship);
		}

		// the value of gaining emperor influence from the other player
		// this is always a bit appealing. The magnitude of the value rises a little with the person's gross income (but no formula for it).
		private static float ValueOfReceivingRecognzieEmperor(NegotiationRecognizeEmperor nre, Player valuingPlayer, bool useRelationship)
		{
			// Half of the giver's base value, regardless of the valuing player.
			float howAppealing = BaseValue(nre.Giver);
			howAppealing *= .5f;
			return howAppealing;
		}

		private static float ValueOfReceivingBecomeVassal(NegotiationBecomeVassal nbv, Player valuingPlayer, bool useRelationship)
		{
			Player mentor = nbv.Giver;
			float param = BaseValue(mentor) * 20;
			// what if the mentor can't keep you safe from your vassals? This is like negative defensive alliance
			param -= CostOfGivingDefensiveAlliance(valuingPlayer, mentor, 50, false);
			// getting protection from indirect vassals will help with the negative defensive alliance cost
			// subtract off the amount of protection what you're getting is worth (how many more troops would you need not to have an overlord)

			if (valuingPlayer.Relations.IsVassal)
			{
				// make it less appealing - tech transfer and protection is less of a deal to go from one overlord to another. 
				param /= 5.0f;
			}
			return param;
		}

		// cost of giving attack player - benefit of stabilizing position
		private static float ValueOfReceivingAttackPlayer(NegotiationAttackPlayer nda, Player valuingPlayer, bool useRelationship)
		{

			Player giver = nda.Giver;
			Player receiver = nda.Target;
			//my military strength
			int giverMilitaryStrength = IntellManager.GetMilitaryStrength(giver);
			//their economic strength includes military, since their military will be less at this point
			int giverEconomicStrength = IntellManager.GetEconomicStrength(giver);
			int giverNumberEnemies = giver.Relations.NumActiveEnemies();
			//his average strength
			float giverAverageStrength = (giverMilitaryStrength + giverEconomicStrength) / (1 + giverNumberEnemies);
			//value attacking him as the value for the turns allied
			giverAverageStrength *= 20;
			//reduce by 50%
			giverAverageStrength /= 2;
			if (valuingPlayer.Relations.AtWar(receiver))
			{
				// base ten turns worth of not fighting him, with all the benefit going to the giver
				giverAverageStrength *= 2;
			}
			else
			{
				//benefit is the worse the relationship stance with the AI because this means the AI is ready to attack the other guy anyway
				DiplomaticStance stance = valuingPlayer.AIPlayer.AIRelations.GetStance(receiver);
				if (stance == DiplomaticStance.Attack || stance == DiplomaticStance.PrepareToAttack)
				{
					// less of a cost to attack him if you are going to anyway
					giverAverageStrength *= 1.5f;
				}
				else if (stance == DiplomaticStance.Weaken)
				{
					// attacking him is unappealing, but this offers a way out to make you more friendly to your ally
					giverAverageStrength *= 1f;
				}
				else
				{
					// Any other stance values the attack at nothing.
					giverAverageStrength = 0;
				}
			}
			// ultimately, only 50% of the money is reliable, and the AI doesn't save it all anyway

			if (useRelationship)
			{
				// if either summed 0, what would they pay to have had to give how much for the other. If they... it's equaivalent to valuing the sum. in so far as attacking him is building resentment against them among all hte players, it should be counted equally. This way if another was about to attack the target, they'll want less to take it because that wouldn't harm him as much after the other is done, and would undermine a payment relationship.
				float giverTrust = valuingPlayer.AIPlayer.AIRelations.GetTrust(giver);
				// if the trust is negative, maybe it would be worth half... if it's not negative, I trust the guy at least somewhat.
				float multiplier = (giverTrust + 1) / 2;
				giverAverageStrength *= multiplier;
			}

			//return the money from not attacking
			return giverAverageStrength;
		}

		// ValueOfReceivingDefensiveAlliance: the value of receiving a defensive complaint from an ally
		private static float ValueOfReceivingDefensiveAlliance(NegotiationDefensiveAlliance da, Player valuingPlayer, bool useRelationship)
		{
			// make sure you aren't attempting to make yourself an ally, so you don't have to worry about who the ally is in calling ValueOfReceivingDefensiveAlliance
			Player ally = (da.Giver == valuingPlayer) ? da.Receiver : da.Giver;
			// if you are allying with another player you need their trust to maintain it for a long time, but medium term things aren't that big a deal
			int numTurns = da.NumTurns;
			Utils.ClampMax(ref numTurns, 60);
			return ValueOfReceivingDefensiveAlliance(valuingPlayer, ally, numTurns, useRelationship);
		}

		/// <summary>
		/// Returns the value of having an alliance with the given ally - how valuable it is
		/// </summary>
		/// <param name="valuingPlayer"></param>
		/// <param name="ally"></param>
		/// <param name="numTurns"></param>
		/// <param name="useRelationship"></param>
		/// <returns></returns>
		private static float ValueOfReceivingDefensiveAlliance(Player valuingPlayer, Player ally, int numTurns, bool useRelationship)
		{
			float rv;
			// value is the estimated aggregation of the value for the turns allied - for now, this is valuingPlayer not having to pay the values attacking the defense alliance
			int allyStrength = IntellManager.GetEconomicStrength(ally) + IntellManager.GetMilitaryStrength(ally);
			List<Player> directAndIndirectVassal = ally.Relations.GetDirectAndIndirectVassalList();
			foreach (Player s in directAndIndirectVassal)
			{
				// include 1/3 of his vassals military and economic strength, in so far as they add to his war resources
				allyStrength += (IntellManager.GetEconomicStrength(s) + IntellManager.GetMilitaryStrength(s)) / 3;
			}
			// Despite the name, these are the valuing player's AI relations, used for the ally's
			// trust, liking and stance below.
			RelationshipManager allyRelations = valuingPlayer.AIPlayer.AIRelations;
			// see what enemy powers the potential ally expects to attack. After this turn, they are likely to hit him with the full strength of the coalition - not just his own strength
			int expectedAllyEnemyStrength = 0;
			int valuingPlayerStrengthEnemies = 0;
			foreach (Player p in allyRelations.ExpectedToAttack)
			{
				int newStrength = IntellManager.GetEconomicStrength(p) + IntellManager.GetMilitaryStrength(p);
				expectedAllyEnemyStrength += newStrength;
			}
			foreach (Player p in valuingPlayer.Relations.GetActiveEnemyList())
			{
				int newStrength = IntellManager.GetEconomicStrength(p) + IntellManager.GetMilitaryStrength(p);
				valuingPlayerStrengthEnemies += newStrength;
			}
			// The ally's contribution cannot exceed the strength of the expected attackers; with
			// none expected it is 0.
			Utils.ClampMax(ref allyStrength, expectedAllyEnemyStrength);
			rv = allyStrength * .5f;
			// scale this up greatly if the ally won't be able to carry the war with those expected attackers on their own
			float valuingPlayerStrength = IntellManager.GetEconomicStrength(valuingPlayer) + IntellManager.GetMilitaryStrength(valuingPlayer);
			float allyNeedsStrength = valuingPlayerStrengthEnemies + expectedAllyEnemyStrength;
			if (allyNeedsStrength > valuingPlayerStrength)
			{
				// The +1 keeps a zero own strength from dividing by zero; e.g. need 300 against
				// own 99 triples the value.
				rv *= allyNeedsStrength / (valuingPlayerStrength + 1);
			}
			else if (valuingPlayerStrength > 2 * allyNeedsStrength)
			{
				// if the ally can very easily represent all expected strength, don't value this defensive alliance much
				rv = 0;
			}

			// it is also based on the amount of turns he is expected to keep the alliance... here, I just divided by 20 as the typical amount of time for valuingPlayer to keep it - the actual amount should be use probably once that's working. Note the alliance can only be cancelled by the player who proposed it, so the proper model is the likelihood that the ally will cancel it, or will not be able to afford the upkeep.
			// cap the # of turns at 3x the payment
			Utils.ClampMax(ref rv, 3 * BaseValue(valuingPlayer));
			rv *= numTurns / 20f;
			if (useRelationship)
			{
				float allyTrust = allyRelations.GetTrust(ally);
				// Trust below -0.5 zeroes the value; -0.4 keeps 40%; trust 1 adds 50%.
				if (allyTrust < -.5)
				{
					rv = 0;
				}
				else if (allyTrust < 0)
				{
					// for negative trust, scale the amount of the alliance value down - with extreme negative trust it essentially doesn't count, except for the reputation he'd lose
					rv *= 1 + 1.5f * allyTrust;
				}
				else
				{
					// for other trust level scale it according to the syliar factor, padding a little if it trusts a lot (I'm giving them benefit of doubt here). 
					rv *= 1 + .5f * allyTrust;
				}
			}

			// the defensive alliance allow valuingPlayer to focus his attention in the same direction
			DiplomaticStance forced = allyRelations.GetStance(ally);
			// Any hostile stance toward the ally itself zeroes the value, and so do liking below
			// -0.5 and a hostile stance toward any of the ally's allies; these checks run after
			// the scaling, so they always win.
			if (forced == DiplomaticStance.Attack || forced == DiplomaticStance.PrepareToAttack || forced == DiplomaticStance.Weaken)
			{
				rv = 0;
			}
			// don't value defensive against someone you dislike so much, since you are not going to use it - all right, this may let you sell a defensive alliance for nothing and have the option to cancel it soon after. But the other also may not know how much you hate him.
			float liking = allyRelations.GetLiking(ally);
			if (liking < -.5)
			{
				rv = 0;
			}

			// if the allied player is friendly with those to attack and the others, still attack anyway (the ally is powerful and difficult to squish via defensive alliance), decrease the value of defensive alliance. Lookout - there could be a reciprocal relationship for the value of defensive alliance (so more complicated)
			foreach (Player p in ally.Relations.GetAllyList())
			{
				DiplomaticStance stance = allyRelations.GetStance(p);

				// if there is a noticeable (not immedidate nd above a certain amount) likelihood that the ally will keep them as allies after this attack, I won't enter a defensive alliance with him, so I won't be at war with 2 people after the attacks
				if (stance == DiplomaticStance.Attack || stance == DiplomaticStance.PrepareToAttack || stance == DiplomaticStance.Weaken)
				{
					rv = 0;
				}
			}

			return rv;
		}

		// value of valuingPlayer receiving a NAP - basically how much the other side has to pay for his profit, so he's willing to give valuingPlayer the pay to do it
		private static float ValueOfReceivingNonAggression(NegotiationNonAggression nna, Player valuingPlayer, bool useRelationship)
		{
			// used to use giver to length, but would analyze how willling the AI was to enter a NAP, not how valuable entering one is to him. Liking would also be used for this before. But the whole point of relationship stance nonaggression pacts is a high likelihood of them following thru..
			Player otherPlayer = nna.OtherPlayer(valuingPlayer);
			int numTurns = nna.NumTurns;
			// the NAP time is reduced by the turns they already aren't fighting
			numTurns -= valuingPlayer.Relations.TurnsToKeepPeace(otherPlayer);
			// The clamp comes before the treaty cap, so numTurns stays at or above 0 unless
			// MaxTurnsToTreaty is negative.
			Utils.ClampMin(ref numTurns, 0);
			float cost = 0f;
			RelationshipManager valuingPlayerRelations = valuingPlayer.AIPlayer.AIRelations;
			if (useRelationship)
			{
				// The cap uses trust in the other player and ranges from 0 to 45 turns.
				Utils.ClampMax(ref numTurns, MaxTurnsToTreaty(valuingPlayer, otherPlayer));
			}
			if (valuingPlayerRelations.AttackThisTurn.Contains(otherPlayer) || valuingPlayerRelations.PrepareToAttack.Contains(otherPlayer))
			{
				// more valuable to have a NAP when the other guy is about to attack you!
				// no value
				cost = 0;
			}
			else if (valuingPlayerRelations.ExpectedToAttack.Contains(otherPlayer))
			{
				// calculate how valuable it would be to make peace (rather than non-aggression), and knock that down by 1/3 for turns when the AI thinks the other player is somewhat likely to attack
				cost = ValuePeace(valuingPlayer, otherPlayer, numTurns) / 3f;
			}
			else
			{
				// A player not expected to attack is valued at a fifth of peace, below the third
				// given when an attack is expected.
				cost = ValuePeace(valuingPlayer, otherPlayer, numTurns) / 5f;
			}
			return cost;
		}

		// value of the other player offering peace to valueingPlayer
		private static float ValueOfReceivingPeace(NegotiationMakePeace nmp, Player valuingPlayer, bool useRelationship)
		{
			Player victim = (valuingPlayer == nmp.Giver) ? nmp.Receiver : nmp.Giver;
			int numTurns = nmp.NumTurns;
			if (useRelationship)
			{
				// Peace from a distrusted player is counted for fewer turns; at trust -1 this is 0
				// turns and a value of 0.
				Utils.ClampMax(ref numTurns, MaxTurnsToTreaty(valuingPlayer, victim));
			}
			float param = ValuePeace(valuingPlayer, victim, numTurns);
			// if the victim is offering tou peace, then the player will have to be offering him good terms
			DiplomaticStance stance = valuingPlayer.AIPlayer.AIRelations.GetStance(victim);
			if (stance == DiplomaticStance.OfferTerms)
			{
				// less appealing to accept than to ask for peace
				param /= 4;
			}
			else if (stance == DiplomaticStance.OfferEqualPeace)
			{
				// less appealing to accept than to ask for peace, but not as much as offering terms
				param /= 2;
			}
			return param;
		}

		// how appealing is receiving a regular reward - immediate payment of ministerial income is more valuable (ministers will work harder, plus making the AI feel wealthier and more likely to do stuff)
		private static float ValueOfReceivingRegularPayment(NegotiationRegularPayment ni, Player valuingPlayer, bool useRelationship)
		{
			return ValueOfReceivingRegularPayment(valuingPlayer, ni.Giver, ni.EditableAmount, ni.NumTurns, useRelationship);
		}

		// how appealing is receiving a single payment - immediate payment of ministerial income is most valuable (ministers will work harder, plus making the AI feel wealthier and more likely to do stuff)
		// this is the weight of the amount value, divided by the largest amount value for any of the settlement minister types (between 0 and 3)
		private static float ValueOfReceivingSinglePayment(NegotiationSinglePayment ni, Player valuingPlayer, bool useRelationship)
		{
			// Single payments are worth their face amount to both sides, with no trust or
			// discounting.
			return ni.EditableAmount;
		}


		#endregion

	}
}
