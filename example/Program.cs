/*
 * Builds a JobSystem on one FrameLoop, which serves as both its update provider and its coroutine
 * provider. It queues a background job that splits and counts the words of a sentence, a
 * main-thread job, and an AsyncOp that waits on the background job. It then ticks the loop until a
 * CompositeAsyncOp over the three is done. Every line goes through Print, which stamps it with the
 * frame number that Main advances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalsaNia.JobSystem.Example
{
	//=================================================================================
	/// <summary>
	/// Plays the game that uses the library: a JobSystem on a FrameLoop, a background job that
	/// counts the words of a text and shows them one a frame in a coroutine, a main-thread job, an
	/// AsyncOp that waits on the background job, and a CompositeAsyncOp over all three, ticked
	/// until all are done.
	/// </summary>
	public static class Program
	{
		//=================================================================================
		public static void Main()
		{
			string text = "the job system runs the jobs and the ops";
			// Stays null until the phase 0 task splits the text, so the phase 1 counting task
			// depends on phases running in ascending order.
			string[] words = null;
			Dictionary<string, int> counts = new Dictionary<string, int>();

			FrameLoop loop = new FrameLoop();
			JobSystem jobSystem = new JobSystem(loop, loop);

			Job background = jobSystem.CreateBackgroundThreadJob<Job>("count words");
			// Added before the phase 0 task but runs after it. For this text the phase 0 task
			// finds 9 words, and this task then finds 7 distinct ones.
			background.AddTask(1, () =>
			{
				foreach(string word in words)
					counts[word] = counts.ContainsKey(word) ? counts[word] + 1 : 1;
				Print("background phase 1: " + counts.Count + " distinct words");
			});
			background.AddTask(0, () =>
			{
				words = text.Split(' ');
				Print("background phase 0: " + words.Length + " words");
			});
			// Same phase as the counting task and added after it, so it sees the finished counts:
			// 'the' appears 3 times.
			background.AddTask(1, () => Print("background phase 1: 'the' counted " + counts["the"] + " times"));
			// JobTests expects coroutine tasks to run after the plain tasks, so ShowCounts walks a
			// filled dictionary.
			background.AddCoroutineTask(0, () => ShowCounts(counts));
			background.Completed += () => Print("background completed");

			Job main = jobSystem.CreateMainThreadJob<Job>("show title");
			main.AddTask(2, () => Print("main phase 2: title shown"));
			main.AddTask(0, () => Print("main phase 0: title loaded"));
			main.AddTask(1, () => Print("main phase 1: title laid out"));
			main.Completed += () => Print("main completed");

			AsyncOp op = new AsyncOp();
			op.AddJob(() => Print("op: second action"));
			op.AddOp(background);
			op.AddJob(() => Print("op: after the background job, " + counts.Count + " distinct words"));
			// Must come before op.Execute, since AsyncOpTests expects adding to throw after that.
			op.InsertJob(0, () => Print("op: first action, inserted at 0"));

			CompositeAsyncOp all = new CompositeAsyncOp();
			all.AddOp(op);
			all.AddOp(background);
			all.AddOp(main);

			PrintCounts("before the first tick", jobSystem);
			op.Execute();
			loop.Tick(0.016f);
			PrintCounts("after the first tick", jobSystem);

			// The cap of 500 frames ends the loop even if some op never reports done. The sleep
			// gives the background thread time between ticks.
			for(_frame = 2; _frame <= 500 && !all.IsDone; _frame++)
			{
				Thread.Sleep(16);
				loop.Tick(0.016f);
			}

			Print("background job " + background.State + ", main job " + main.State);
			Print("op: Progress " + op.Progress + ", IsDone " + op.IsDone);
			Print("background: Progress " + background.Progress + ", IsDone " + background.IsDone);
			Print("main: Progress " + main.Progress + ", IsDone " + main.IsDone);
			Print("all: Progress " + all.Progress + ", IsDone " + all.IsDone);
		}


		//=================================================================================
		private static IEnumerator ShowCounts(Dictionary<string, int> counts)
		{
			foreach(KeyValuePair<string, int> count in counts)
			{
				Print("background coroutine: '" + count.Key + "' " + count.Value);
				// Yields nothing after each word, so each step of the coroutine prints one word.
				yield return null;
			}
		}


		//=================================================================================
		private static void PrintCounts(string when, JobSystem jobSystem)
		{
			Print(when + ": TodoJobs " + jobSystem.TodoJobs.Count()
				+ ", PendingJobs " + jobSystem.PendingJobs.Count()
				+ ", ActiveJobs " + jobSystem.ActiveJobs.Count());
		}


		//=================================================================================
		private static void Print(string line)
		{
			Console.WriteLine("frame " + _frame + ": " + line);
		}


		/// <summary>
		/// Starts at 1 so that lines printed before the loop show as frame 1.
		/// </summary>
		private static int _frame = 1;
	}
}
