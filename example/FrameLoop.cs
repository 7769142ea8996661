using System;
using System.Collections;
using System.Collections.Generic;

namespace GalsaNia.JobSystem.Example
{
	//=================================================================================
	/// <summary>
	/// Stands in for the game's frame loop, the library's caller: each Tick calls the registered
	/// updates, then steps every running coroutine once. A yielded IEnumerator runs as a nested
	/// step to its end before the outer one goes on.
	/// </summary>
	public class FrameLoop : IUpdateProvider, IStartCoroutinePovider
	{
		//=================================================================================
		public Guid RegisterUpdate(Action<float> callback, UpdateType type = UpdateType.Timed, UpdatePriority priority = UpdatePriority.Essential, bool updateInEditor = false)
		{
			Guid token = Guid.NewGuid();
			_updates.Add(token, callback);
			return token;
		}


		//=================================================================================
		public void UnregisterUpdate(Guid token)
		{
			_updates.Remove(token);
		}


		//=================================================================================
		public void UnregisterAll(object target)
		{
			foreach(KeyValuePair<Guid, Action<float>> update in new List<KeyValuePair<Guid, Action<float>>>(_updates))
			{
				if(update.Value.Target == target)
					_updates.Remove(update.Key);
			}
		}


		//=================================================================================
		public void StartCoroutine(Func<IEnumerator> coroutine)
		{
			Stack<IEnumerator> steps = new Stack<IEnumerator>();
			steps.Push(coroutine());
			_coroutines.Add(steps);
			Step(steps);
		}


		//=================================================================================
		public void Tick(float dt)
		{
			// Coroutines started by an update during this tick have taken their first step already.
			List<Stack<IEnumerator>> running = new List<Stack<IEnumerator>>(_coroutines);

			foreach(Action<float> update in new List<Action<float>>(_updates.Values))
				update(dt);

			foreach(Stack<IEnumerator> steps in running)
				Step(steps);

			_coroutines.RemoveAll(steps => steps.Count == 0);
		}


		//=================================================================================
		private static void Step(Stack<IEnumerator> steps)
		{
			// Runs the innermost enumerator to its next yield; a yielded IEnumerator is stepped at
			// once, and one that ends hands on to the one that yielded it.
			while(steps.Count > 0)
			{
				IEnumerator current = steps.Peek();
				if(!current.MoveNext())
				{
					steps.Pop();
					continue;
				}

				IEnumerator nested = current.Current as IEnumerator;
				if(nested == null)
					return;

				steps.Push(nested);
			}
		}


		private Dictionary<Guid, Action<float>> _updates = new Dictionary<Guid, Action<float>>();
		private List<Stack<IEnumerator>> _coroutines = new List<Stack<IEnumerator>>();
	}
}
