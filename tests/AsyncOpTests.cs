/*
 * Checks AsyncOp and CompositeAsyncOp by polling IsDone with a 10-second limit instead of assuming
 * Execute returns after its actions. Gates made from ManualResetEventSlim hold one op unfinished
 * while the test inspects the others.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace GalsaNia.JobSystem.Tests
{
	//=================================================================================
	public class AsyncOpTests
	{
		//=================================================================================
		[Fact]
		public void RunsActionsInOrderWithTheInsertedOneFirstAndTakesNoneAfterExecute()
		{
			List<string> ran = new List<string>();
			AsyncOp op = new AsyncOp();
			op.AddJob(() => ran.Add("b"));
			op.AddJob(() => ran.Add("c"));
			// Inserting at 0 puts "a" ahead of the two actions added earlier.
			op.InsertJob(0, () => ran.Add("a"));

			op.Execute();

			Assert.True(SpinWait.SpinUntil(() => op.IsDone, 10000));
			Assert.Equal(new[] { "a", "b", "c" }, ran);
			Assert.Equal(1f, op.Progress);
			// Assert.Throws needs the exact type Exception, not a subclass.
			Assert.Throws<Exception>(() => op.AddJob(() => ran.Add("d")));
		}


		//=================================================================================
		[Fact]
		public void AddOpHoldsLaterActionsUntilTheOtherOpIsDone()
		{
			ManualResetEventSlim started = new ManualResetEventSlim();
			ManualResetEventSlim gate = new ManualResetEventSlim();
			AsyncOp other = new AsyncOp();
			// Blocks on the gate, so other stays unfinished until the test sets it.
			other.AddJob(() => gate.Wait(10000));
			bool otherWasDone = false;
			AsyncOp op = new AsyncOp();
			op.AddJob(started.Set);
			op.AddOp(other);
			op.AddJob(() => otherWasDone = other.IsDone);

			other.Execute();
			op.Execute();
			// Confirms op has started before IsDone is checked, so the false result shows it is
			// held at AddOp rather than not yet started.
			Assert.True(started.Wait(10000));
			Assert.False(op.IsDone);
			gate.Set();

			Assert.True(SpinWait.SpinUntil(() => op.IsDone, 10000));
			Assert.True(otherWasDone);
		}


		//=================================================================================
		[Fact]
		public void CompositeIsDoneOnlyWhenAllItsOpsAreAndAveragesTheirProgress()
		{
			ManualResetEventSlim gate = new ManualResetEventSlim();
			AsyncOp finished = new AsyncOp();
			finished.AddJob(() => { });
			AsyncOp held = new AsyncOp();
			held.AddJob(() => gate.Wait(10000));
			CompositeAsyncOp all = new CompositeAsyncOp();
			all.AddOp(finished);
			all.AddOp(held);

			finished.Execute();
			held.Execute();
			Assert.True(SpinWait.SpinUntil(() => finished.IsDone, 10000));
			Assert.False(all.IsDone);
			// One of the two ops done and the other at zero gives (1 + 0) / 2 = 0.5.
			Assert.Equal(0.5f, all.Progress);

			gate.Set();
			Assert.True(SpinWait.SpinUntil(() => all.IsDone, 10000));
			Assert.Equal(1f, all.Progress);
		}
	}
}
