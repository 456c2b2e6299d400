using Neutronium;
using Xunit;

namespace Game.Tests
{
	public class NeutroniumTests
	{
		[Fact]
		public void PriorityQueueDequeuesLowestFirstAndKeepsInsertionOrder()
		{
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
	}
}
