/*
 * Drives Job alone by calling Init and then Execute, or drives it through a JobSystem built on a
 * FrameLoop that the test ticks by hand. Each test records what ran in a list and compares it with
 * the expected order. Where a background thread is involved, the test waits with
 * SpinWait.SpinUntil for up to 10 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using GalsaNia.JobSystem.Example;
using Xunit;

namespace GalsaNia.JobSystem.Tests
{
	//=================================================================================
	public class JobTests
	{
		//=================================================================================
		[Fact]
		public void RunsPhasesInAscendingOrderAndTasksInTheOrderAddedThenCompletesOnce()
		{
			List<string> ran = new List<string>();
			Job job = new Job();
			// Phases are added out of order. The expected run order is 0a, 0b, 2a, 2b: phases
			// ascend, tasks within a phase keep the order they were added in, and the unused phase
			// 1 is skipped.
			job.AddTask(2, () => ran.Add("2a"));
			job.AddTask(0, () => ran.Add("0a"));
			job.AddTask(2, () => ran.Add("2b"));
			job.AddTask(0, () => ran.Add("0b"));
			job.Completed += () => ran.Add("completed");

			job.Init();
			job.Execute();

			Assert.Equal(new[] { "0a", "0b", "2a", "2b", "completed" }, ran);
			Assert.True(job.IsDone);
		}


		//=================================================================================
		[Fact]
		public void InitExecuteAndAddTaskThrowInTheWrongState()
		{
			Job job = new Job();
			Exception addWhileRunning = null;
			// Records, rather than throws, the exception from adding a task while the job runs, so
			// it can be checked after Execute returns.
			job.AddTask(0, () => addWhileRunning = Record.Exception(() => job.AddTask(1, () => { })));

			Assert.Throws<Exception>(() => job.Execute());
			job.Init();
			Assert.Throws<Exception>(() => job.Init());
			job.Execute();

			Assert.NotNull(addWhileRunning);
			Assert.Throws<Exception>(() => job.Execute());
		}


		//=================================================================================
		[Fact]
		public void JobSystemRunsBackgroundJobsOnThePoolAndMainThreadJobsInTheTick()
		{
			FrameLoop loop = new FrameLoop();
			JobSystem jobSystem = new JobSystem(loop, loop);
			bool onPool = false;
			Job background = jobSystem.CreateBackgroundThreadJob<Job>("background");
			// Captures which kind of thread ran the task, for the assertion after the job is done.
			background.AddTask(0, () => onPool = Thread.CurrentThread.IsThreadPoolThread);
			Job main = jobSystem.CreateMainThreadJob<Job>("main");
			main.AddTask(0, () => { });

			Assert.Equal(new IJob[] { background }, jobSystem.TodoJobs);
			loop.Tick(0.016f);

			// Checked right after a single tick with no waiting, so the main-thread job must
			// finish within that tick.
			Assert.True(main.IsDone);
			Assert.Empty(jobSystem.TodoJobs);
			Assert.True(SpinWait.SpinUntil(() => background.IsDone, 10000));
			Assert.True(onPool);
		}


		//=================================================================================
		[Fact]
		public void CoroutineTasksRunAfterTheTasksInAscendingPhasesThenTheJobCompletesOnce()
		{
			FrameLoop loop = new FrameLoop();
			JobSystem jobSystem = new JobSystem(loop, loop);
			List<string> mainRan = new List<string>();
			List<string> backgroundRan = new List<string>();
			Job main = AddTasks(jobSystem.CreateMainThreadJob<Job>("main"), mainRan);
			Job background = AddTasks(jobSystem.CreateBackgroundThreadJob<Job>("background"), backgroundRan);

			// Ticks inside the predicate, because coroutine steps only advance on a tick.
			Assert.True(SpinWait.SpinUntil(() => { loop.Tick(0.016f); return main.IsDone && background.IsDone; }, 10000));
			// One more tick after both jobs are done would let a repeated Completed show up as a
			// second entry, which the expected arrays rule out.
			loop.Tick(0.016f);

			// The plain phase 0 task runs first. The coroutine of phase 1 then runs both halves
			// before phase 3 starts, even though phase 3 was added first.
			string[] expected = { "task", "1a", "1b", "3a", "3b", "completed" };
			Assert.Equal(expected, mainRan);
			Assert.Equal(expected, backgroundRan);
		}


		//=================================================================================
		[Fact]
		public void JobsCreatedDuringTheUpdateRunOnALaterTick()
		{
			FrameLoop loop = new FrameLoop();
			JobSystem jobSystem = new JobSystem(loop, loop);
			Job nextMain = null;
			Job nextBackground = null;
			// Creates a new job from inside a running main-thread task.
			jobSystem.CreateMainThreadJob<Job>("main").AddTask(0, () => nextMain = jobSystem.CreateMainThreadJob<Job>("next main"));
			jobSystem.CreateBackgroundThreadJob<Job>("background").AddCoroutineTask(0, () => CreateJob(jobSystem, job => nextBackground = job));

			// The null checks are needed because both jobs are assigned only from inside
			// callbacks.
			Assert.True(SpinWait.SpinUntil(() => { loop.Tick(0.016f); return nextMain != null && nextMain.IsDone && nextBackground != null && nextBackground.IsDone; }, 10000));
		}


		//=================================================================================
		[Fact]
		public void JobSystemLeavesAJobPendingWhileItMayNotExecute()
		{
			FrameLoop loop = new FrameLoop();
			JobSystem jobSystem = new JobSystem(loop, loop);
			Job background = jobSystem.CreateBackgroundThreadJob<Job>("background");
			background.MayExecute = false;
			Job main = jobSystem.CreateMainThreadJob<Job>("main");
			main.MayExecute = false;

			loop.Tick(0.016f);
			Assert.Equal(new IJob[] { background }, jobSystem.TodoJobs);
			Assert.Equal(JobState.Pending, main.State);

			background.MayExecute = true;
			main.MayExecute = true;
			loop.Tick(0.016f);
			Assert.True(main.IsDone);
			Assert.True(SpinWait.SpinUntil(() => background.IsDone, 10000));
		}


		//=================================================================================
		private static IEnumerator CreateJob(JobSystem jobSystem, Action<Job> created)
		{
			created(jobSystem.CreateBackgroundThreadJob<Job>("next background"));
			yield return null;
		}


		//=================================================================================
		private static Job AddTasks(Job job, List<string> ran)
		{
			// Coroutine phases 3 and 1 are added around a plain phase 0 task to check the order.
			job.AddCoroutineTask(3, () => Steps("3", ran));
			job.AddTask(0, () => ran.Add("task"));
			job.AddCoroutineTask(1, () => Steps("1", ran));
			job.Completed += () => ran.Add("completed");
			return job;
		}


		//=================================================================================
		private static IEnumerator Steps(string phase, List<string> ran)
		{
			ran.Add(phase + "a");
			// Splits the coroutine into two steps, so each "a" and "b" pair needs two steps to
			// complete.
			yield return null;
			ran.Add(phase + "b");
		}
	}
}
