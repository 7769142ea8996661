/*
 * Runs queued actions one after another on a single dedicated thread and reports what share of
 * them has run. A composite type combines several operations. Actions enter the queue through
 * AddJob or InsertJob, or as a wait on another IAsyncOp. Execute then starts the thread, which
 * drains the queue in order while other threads read IsDone and Progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace  GalsaNia.JobSystem
{
	//=================================================================================
	public interface IAsyncOp
	{
		bool IsDone       { get; }
		float Progress    { get; }
	}
    
	//=================================================================================
	public class AsyncOp : IAsyncOp
	{
        //=================================================================================
		public bool IsDone    { get { return _thread != null && !_thread.IsAlive; }}
		public float Progress { get; private set; }

 
        //=================================================================================
        public AsyncOp()
        {
            Progress = 0f;
        }
        
        
        //=================================================================================
        public void Execute()
        {
			// A new thread is used rather than the thread pool; once _thread is set, AddJob
			// refuses new jobs and IsDone starts tracking this thread.
			_thread = new Thread(DoWork);
            _thread.Start();
        }
        
        
		//=================================================================================
		private void DoWork()
		{
			// The count is taken once, so Progress measures the share of the original queue that
			// has run; with no jobs the loop never runs and Progress stays 0.
			int cnt = _jobs.Count;
            
			while(_jobs.Count > 0)
			{
				_jobs.Dequeue().Invoke();
				// Example: with 4 jobs, after the first one finishes Progress is 1 - 3/4 = 0.25,
				// reaching 1.0 after the last.
				Progress = 1.0f - _jobs.Count / (float)cnt;
			}
		}
        
        
		//=================================================================================
		public void AddJob(Action job)
		{
			// AddJob throws once Execute has been called, whether or not the thread has finished.
			if(_thread != null)
				throw new Exception();
            	
			_jobs.Enqueue(job);
		}
        
        
		//=================================================================================
		public void InsertJob(int index, Action action)
		{
			// Rebuilds the queue through a list, so index 0 makes the action run first and index
			// equal to the count appends; a larger index throws from List.Insert.
			List<Action> jl = new List<Action>(_jobs);
			jl.Insert(index, action);
			_jobs = new Queue<Action>(jl);
		}
        
        
		//=================================================================================
		public void AddOp(IAsyncOp op)
		{
			// The queued action blocks the worker, polling every millisecond until op reports
			// done, so jobs queued after it wait for op.
			_jobs.Enqueue(() => { while(!op.IsDone) Thread.Sleep(1); });
		}
        
        
		//=================================================================================
		public void InsertOp(int index, IAsyncOp op)
		{
			InsertJob(index, () => { while(!op.IsDone) Thread.Sleep(1); });
		}
        
        
        private Queue<Action> _jobs = new Queue<Action>();
        private Thread _thread = null;
	}
    
    
	//=================================================================================
    public class CompositeAsyncOp : IAsyncOp
    {
		//=================================================================================
		public bool IsDone  { get { return !_operations.Exists(op => !op.IsDone); }}
		/// <summary>
		/// Plain mean of the child progress values; with no children this is 0/0 in float, which
		/// gives NaN, while IsDone is true.
		/// </summary>
		public float Progress {
			get {
				float sumProgress = 0f;
				_operations.ForEach(op => sumProgress += op.Progress);
				return sumProgress / _operations.Count;
			}
		}


		//=================================================================================
		public void AddOp(IAsyncOp op)
		{
			_operations.Add(op);
		}
        
        
		//=================================================================================
        public void Execute()
        {
        }

		
        private List<IAsyncOp> _operations = new List<IAsyncOp>();
    }
}
