/*
 * Tests of the Neutronium collections and the localisation table reader, run without a started
 * game. Each test builds its input directly, calls the type under test and checks order or
 * content. The LOC test replaces the static StringDB.LOC table, so it saves the game's table first
 * and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Neutronium;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class NeutroniumTests
	{
		[Fact]
		public void PriorityQueueDequeuesLowestFirstAndKeepsInsertionOrder()
		{
			// Both items of priority 1 come before the one of priority 5. Between the two equal
			// priorities, the first one enqueued is the first one dequeued.
			var q = new PriorityQueue<int, string>();
			q.Enqueue(5, "late");
			q.Enqueue(1, "first");
			q.Enqueue(1, "second");
			Assert.Equal("first", q.Dequeue());
			Assert.Equal("second", q.Dequeue());
			Assert.False(q.IsEmpty);
			Assert.Equal("late", q.Dequeue());
			Assert.True(q.IsEmpty);
		}

		/// <summary>
		/// A minimal IOrderKey item. Name tells apart items that share a key.
		/// </summary>
		class Keyed : IOrderKey
		{
			public int OrderKey { get; set; }
			public string Name;
		}

		[Fact]
		public void OrderedListKeepsKeysAscendingAndPutsANewItemBeforeItsEquals()
		{
			var list = new OrderedList<Keyed>();
			list.AddRange(new[] { new Keyed { OrderKey = 3, Name = "a" }, new Keyed { OrderKey = 1, Name = "b" },
				new Keyed { OrderKey = 3, Name = "c" }, new Keyed { OrderKey = 2, Name = "d" } });
			// The keys sort to 1, 2, 3, 3. "c" is added after "a" with the same key 3, and it
			// lands before "a", which gives b, d, c, a.
			Assert.Equal(new[] { "b", "d", "c", "a" }, list.Select(k => k.Name));
		}

		[Fact]
		public void FixedSizeLRUArrayHandsOutTheLeastRecentlyUsedSlot()
		{
			var lru = new FixedSizeLRUArray<string>(3);
			lru.Set("x", 0);
			lru.Set("y", 1);
			lru.Set("z", 2);
			// Slots were used in the order 0, 1, 2, and then 0 again, so 1 is the oldest. The
			// expected sequence 1, 2, 0 shows that handing out a slot counts as using it.
			lru.SetUsed(0);
			Assert.Equal(1, lru.GetLeastRecentlyUsed());
			Assert.Equal(2, lru.GetLeastRecentlyUsed());
			Assert.Equal(0, lru.GetLeastRecentlyUsed());
			// Handing out slot 0 leaves its content in place.
			Assert.Equal("x", lru[0]);
		}

		/// <summary>
		/// Each record is a short length followed by the tag's chars, then a short length followed
		/// by the message's chars. With UTF-8 and ASCII text, each char is one byte, so each length
		/// also counts bytes.
		/// </summary>
		static MemoryStream LocTable(params string[] tags)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms, Encoding.UTF8);
			foreach (string tag in tags)
			{
				// The verbatim string ends in a backslash and an n, two chars. The expected text
				// in the test ends in a real newline, so the reader is expected to turn that pair
				// into one.
				string msg = "text of " + tag + @"\n";
				w.Write((short)tag.Length); w.Write(tag.ToCharArray());
				w.Write((short)msg.Length); w.Write(msg.ToCharArray());
			}
			// Rewinds the stream so that the reader starts at the first record.
			ms.Position = 0;
			return ms;
		}

		[Fact]
		public void ReadLocTakesEntriesInTagOrderAndRejectsATagOutOfSequence()
		{
			string[] gameText = StringDB.LOC;
			try
			{
				StringDB.ReadLOC(LocTable("LOC_0", "LOC_1"), "good");
				Assert.Equal(new[] { "text of LOC_0\n", "text of LOC_1\n" }, StringDB.LOC);

				// LOC_2 follows LOC_0 and skips LOC_1, so the read must fail. xUnit's Throws
				// requires the exact type Exception, not a subclass.
				Assert.Throws<Exception>(() => StringDB.ReadLOC(LocTable("LOC_0", "LOC_2"), "bad"));
				// The failed read leaves the table from the good read, with its two entries.
				Assert.Equal(2, StringDB.LOC.Length);
			}
			finally { StringDB.LOC = gameText; }
		}
	}
}
