/*
 * Checks data-file parsing and random events: XmlHelper.ReadXmlString hands each record under the
 * root element to a callback and reports whether the text parsed, and RandomEvent.DoEventsForTurn
 * applies a forced event to a settlement. The event test starts a new game and sets every event's
 * chance, so it changes global event state.
 */
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class DataRulesTests : IClassFixture<GameWorldFixture>
	{
		[Fact]
		public void XmlHelperReadsADataFileIntoRecords()
		{
			// The text mixes a byte-order mark, a declaration, a namespace attribute, a comment,
			// spaces around '=', a single-quoted attribute, and entity and character references.
			// All must be tolerated or decoded, and the comment must not reach the callback as a
			// record.
			const string xml = "\uFEFF<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
				"<Edicts xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n" +
				"  <!-- two records -->\n" +
				"  <Edict ID = \"Tax&amp;Levy\" NumTurns='3'>\n" +
				"    <Effect Type=\"Cost\" Value=\"-10\"/>\n" +
				"  </Edict>\n" +
				"  <Set Name=\"North\">Li, Wang &lt;&#65;&gt;</Set>\n" +
				"</Edicts>\n";
			var records = new List<IXMLNode>();
			// The callback collects each record, and ReadXmlString returns true when the whole
			// text parses.
			Assert.True(XmlHelper.ReadXmlString(xml, node => { records.Add(node); return true; }));

			Assert.Equal(new[] { "Edict", "Set" }, records.Select(r => r.value));
			Assert.Equal("Tax&Levy", records[0].GetAttributeValue("ID"));
			Assert.Equal("3", records[0].GetAttributeValue("NumTurns"));
			Assert.Equal("Effect", Assert.Single(records[0].Children).value);
			// The content of Set arrives as a single Text child with its references already
			// decoded.
			IXMLNode text = Assert.Single(records[1].Children);
			Assert.Equal(XMLNodeType.Text, text.type);
			Assert.Equal("Li, Wang <A>", text.value);
		}

		[Fact]
		public void XmlHelperRejectsMismatchedTags()
		{
			// Edict is never closed before </Edicts>, so the parse fails and returns false.
			Assert.False(XmlHelper.ReadXmlString("<Edicts><Edict ID=\"A\"></Edicts>", node => true));
		}

		[Fact]
		public void AnEventThatIsSureToHappenRecordsItsEffectsOnTheSettlement()
		{
			GameWorldFixture.NewGame();
			var village = new Settlement(SettlementDescription.FindFromID("Chinese Town"), new SPos(5, 5), Player.Players[1]);
			RandomEvent flood = RandomEvent.GetFromID("Flood");
			// A chance of 1 for Flood and 0 for every other event makes the turn deterministic:
			// only the flood can fire, and the village must receive it.
			foreach (RandomEvent ev in RandomEvent.Events)
				ev.Chance = ev == flood ? 1f : 0f;

			RandomEvent.DoEventsForTurn();

			// Each of the event's effects is recorded in order, with the effect's Type as Effect
			// and its Turns as Duration.
			Assert.Equal(flood.Effects.Select(e => e.Type), village.EventEffects.Select(r => r.Effect));
			Assert.All(village.EventEffects, r => Assert.Same(flood, r.Event));
			Assert.Equal(flood.Effects.Select(e => e.Turns), village.EventEffects.Select(r => r.Duration));
		}
	}
}
