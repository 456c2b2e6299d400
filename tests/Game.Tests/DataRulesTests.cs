using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Xunit;

namespace Game.Tests
{
	public class DataRulesTests
	{
		[Fact]
		public void XmlParserReadsADataFileIntoRecords()
		{
			const string xml = "\uFEFF<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
				"<Edicts xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n" +
				"  <!-- two records -->\n" +
				"  <Edict ID = \"Tax&amp;Levy\" NumTurns='3'>\n" +
				"    <Effect Type=\"Cost\" Value=\"-10\"/>\n" +
				"  </Edict>\n" +
				"  <Set Name=\"North\">Li, Wang &lt;&#65;&gt;</Set>\n" +
				"</Edicts>\n";
			var parser = new XMLParser(xml);
			parser.Parse();

			IXMLNode root = parser.XMLRootElement;
			Assert.Equal("Edicts", root.value);
			Assert.Equal(2, root.Children.Count);
			IXMLNode edict = root.Children[0];
			Assert.Equal("Tax&Levy", edict.Attributes.Find(a => a.name == "ID").value);
			Assert.Equal("3", edict.Attributes.Find(a => a.name == "NumTurns").value);
			Assert.Equal("Effect", Assert.Single(edict.Children).value);
			IXMLNode text = Assert.Single(root.Children[1].Children);
			Assert.Equal(XMLNodeType.Text, text.type);
			Assert.Equal("Li, Wang <A>", text.value);
		}

		[Fact]
		public void XmlParserRejectsMismatchedTags()
		{
			var parser = new XMLParser("<Edicts><Edict ID=\"A\"></Edicts>");
			Assert.ThrowsAny<Exception>(() => parser.Parse());
		}
	}
}
