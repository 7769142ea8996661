/*
 * Defines jobs that move through JobState from Pending to Done, and a system that drives them from
 * an update callback. On each update JobSystem calls Init and then Execute for Pending jobs whose
 * MayExecute is set, handing background jobs to the thread pool and running main-thread jobs
 * inline. A job whose ExecuteJob registers a coroutine moves to CoroutinePending, and a later
 * update starts its Coroutine through the provider; the steps of that coroutine carry the job to
 * Done. Job runs queued actions grouped by numeric phase, then any queued coroutines the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;


namespace GalsaNia.JobSystem
{
    //=================================================================================
	public enum JobState
	{
		/// <summary>
		/// States advance in declaration order; Init, Execute, SetCoroutine and CoroutineWorker
		/// each check the state they expect and throw otherwise.
		/// </summary>
		Pending,
		Enqueued,
		Runnig,
		CoroutinePending,
		CoroutineRunnig,
		CoroutineDone,
		Done
	}
    
    
    //=================================================================================
	public enum JobType
	{
		Default,
		Coroutine
	}
    
    
    //=================================================================================
	public interface IJob : IAsyncOp
	{
		string Name			{ get; set; }
        bool MayExecute     { get; set; }
        
		bool IsRunning		{ get; }
		JobState State		{ get; }
        
		event Action Completed;
        void Init();
		void Execute();
        
		/// <summary>
		/// Returns an enumerator factory that runs the job's registered coroutine and then
		/// completes the job.
		/// </summary>
		Func<IEnumerator> Coroutine { get; }
		void CoroutineStarted();
	}
    
    
    //=================================================================================
	public abstract class AbstarctJob : IJob
	{
        //=================================================================================
		public string Name           { get; set; }
		public JobState State		 { get; protected set; }
        public bool IsDone           { get { return State == JobState.Done; } }
		public bool IsRunning		 { get { return State == JobState.Runnig; }}
		/// <summary>
		/// Reads _progress, which stays at its initial 0 unless a subclass writes it, and becomes 1
		/// when the job finishes.
		/// </summary>
		public float Progress        { get { return _progress; } }
		public bool MayExecute 	     { get { return _mayExecute; } set { _mayExecute = value; } }

		public event Action Completed;

        
		//=================================================================================
		public virtual void Init()
		{
			// Init is valid once per job: Pending becomes Enqueued, and a second call throws.
			if(State != JobState.Pending)
				throw new Exception("Job in wrong state");
			
			State = JobState.Enqueued;
		}
        
        
		//=================================================================================
		public virtual void Execute()
		{
			// Execute requires a prior Init; a job created but never initialised throws here.
			if(State != JobState.Enqueued)
				throw new Exception("Job in wrong state");
			
			State = JobState.Runnig;
			ExecuteJob();
			// A job that called SetCoroutine is left for the job system, which may already have
			// started its coroutine; CoroutineWorker finishes it.
			if(State == JobState.Runnig)
				Finish();
		}
        
        
		//=================================================================================
		private void Finish()
		{
			State = JobState.Done;
			_progress = 1f;
			
			// Completed fires on whichever thread finished the job, which may be a thread-pool
			// thread for background jobs.
			if(Completed != null)
				Completed();
		}
        
		protected abstract void ExecuteJob();

		
        //=================================================================================
		protected void SetCoroutine(Func<IEnumerator> coroutine)
		{
			// Only ExecuteJob can call this without throwing, since State is Runnig only while
			// ExecuteJob runs; moving to CoroutinePending also stops Execute from finishing the
			// job.
			_coroutine = coroutine;
			
			if(State != JobState.Runnig)
				throw new Exception("Job in wrong state");
				
			State = JobState.CoroutinePending;
		}
        
        
        //=================================================================================
		public Func<IEnumerator> Coroutine { get { return CoroutineWorker; } }
        
        
        //=================================================================================
		private IEnumerator CoroutineWorker()
		{
			// The system starts this coroutine when it sees CoroutinePending, so the first step
			// claims the job by moving it to CoroutineRunnig.
			if(State != JobState.CoroutinePending)
				throw new Exception("Job in wrong state");
				
			State = JobState.CoroutineRunnig;
			yield return _coroutine();
			
			if(State != JobState.CoroutineRunnig)
				throw new Exception("Job in wrong state");
				
			State = JobState.CoroutineDone;
			// One more step passes between CoroutineDone and Done, so Completed fires on a later
			// step than the end of the registered coroutine.
			yield return null;
			Finish();
		}
        
		//=================================================================================
		public virtual void CoroutineStarted()
		{
			// Performs the same CoroutinePending-to-CoroutineRunnig step as the first lines of
			// CoroutineWorker; calling both on one job makes the later one throw.
			if(State != JobState.CoroutinePending)
				throw new Exception("Job in wrong state");
				
			State = JobState.CoroutineRunnig;
		}
        
        
        protected float _progress = 0f;
        /// <summary>
        /// Jobs may execute by default; clearing this keeps the job Pending on every update until
        /// it is set again.
        /// </summary>
        protected bool _mayExecute = true;
		private Func<IEnumerator> _coroutine;
	}
    
    
    //=================================================================================
	public class Job : AbstarctJob
	{
		//=================================================================================
		public void AddTask(uint jobPhase, Action task)
		{
			// Adding is refused only while the job is in the Runnig state.
			if(IsRunning)
				throw new Exception("Job alrady started");
			if(!_phases.ContainsKey(jobPhase))
				_phases.Add(jobPhase, new JobPhase());
			_phases[jobPhase].Tasks.Enqueue(task);
		}
        
        
		//=================================================================================
		public void AddCoroutineTask(uint jobPhase, Func<IEnumerator> task)
		{
			if(IsRunning)
				throw new Exception("Job alrady started");
			if(!_coroutinePhases.ContainsKey(jobPhase))
				_coroutinePhases.Add(jobPhase, new CoroutineJobPhase());
			_coroutinePhases[jobPhase].Tasks.Enqueue(task);
		}
        
        
		//=================================================================================
		protected override void ExecuteJob()
		{
			// SortedList yields phases by ascending key: tasks added as phase 2 a, phase 0 b,
			// phase 2 c run as b, a, c. Dequeuing empties each queue, so the tasks do not run a
			// second time.
			foreach(JobPhase jp in _phases.Values)
            {
			    while(jp.Tasks.Count > 0)
                { 
				    jp.Tasks.Dequeue().Invoke();
                }
            }


			// All ordinary phases run first, on the executing thread. Coroutine phases are handed
			// to the coroutine runner through SetCoroutine, which leaves the job unfinished.
			if(_coroutinePhases.Count > 0)
			{
				SetCoroutine(CoroutineWrapper);
			}
		}
        
        
		//=================================================================================
		IEnumerator CoroutineWrapper()
		{
            // Coroutine tasks follow the same ascending phase and queue order, with the enumerator
            // of each task yielded in turn.
            foreach(CoroutineJobPhase cjp in _coroutinePhases.Values)
            {
                while(cjp.Tasks.Count > 0)
                {
				    yield return cjp.Tasks.Dequeue().Invoke();
                }
            }

			yield return null;
		}
        
		private class JobPhase
		{
			public readonly Queue<Action> Tasks = new Queue<Action>();
		}
        
		private class CoroutineJobPhase
		{
			public readonly Queue<Func<IEnumerator>> Tasks = new Queue<Func<IEnumerator>>();
		}
        

		private SortedList<uint, JobPhase> _phases = new SortedList<uint, JobPhase>();
		private SortedList<uint, CoroutineJobPhase> _coroutinePhases = new SortedList<uint, CoroutineJobPhase>();
	}
    
    
    //=================================================================================
	public interface IJobSystem
	{
		IEnumerable<IJob> TodoJobs    { get; }
		IEnumerable<IJob> PendingJobs { get; }
		IEnumerable<IJob> ActiveJobs  { get; }
        
		T CreateBackgroundThreadJob<T>(string name) where T : IJob, new();
		T CreateMainThreadJob<T>(string name) where T : IJob, new();
	}
    
    
    //=================================================================================
	public class JobSystem : IJobSystem
    {
		/// <summary>
		/// Each of these returns a fresh list taken under the lock, so callers can enumerate it
		/// while jobs keep changing state; only background jobs are listed.
		/// </summary>
		public IEnumerable<IJob> TodoJobs { get { lock(_backgroundThreadJobs) return _backgroundThreadJobs.FindAll(job => job.State == JobState.Pending); } }


		public IEnumerable<IJob> PendingJobs { get { lock(_backgroundThreadJobs) return _backgroundThreadJobs.FindAll(job => job.State == JobState.Enqueued); } }


		public IEnumerable<IJob> ActiveJobs { get { lock(_backgroundThreadJobs) return _backgroundThreadJobs.FindAll(job => job.State == JobState.Runnig); } }

        
		/// <summary>
		/// Background jobs are executed on thread-pool threads; main-thread jobs are executed
		/// inside OnUpdate on the thread of the update callback.
		/// </summary>
		private List<IJob> _backgroundThreadJobs = new List<IJob>();
		private List<IJob> _mainThreadJobs = new List<IJob>();


		//=================================================================================
		public JobSystem(IUpdateProvider updater, IStartCoroutinePovider coroutiner)
		{
			_updater = updater;
            _coroutiner = coroutiner;
			// OnUpdate is the only place that takes jobs out of Pending, so jobs start only as
			// often as the provider calls back.
			_updater.RegisterUpdate(OnUpdate, UpdateType.Timed, UpdatePriority.Essential, true);
		}
        
        
		//=================================================================================
		public T CreateBackgroundThreadJob<T>(string name) where T : IJob, new()
		{
			// The lock guards against concurrent creation; OnUpdate takes it to copy the list.
			lock(_backgroundThreadJobs)
			{
				T job = new T();
				job.Name = name;
				_backgroundThreadJobs.Add(job);
				return job;
			}
		}
        
        
		//=================================================================================
		public T CreateMainThreadJob<T>(string name) where T : IJob, new()
		{
			lock(_mainThreadJobs)
			{
				T job = new T();
				job.Name = name;
				_mainThreadJobs.Add(job);
				return job;
			}
		}



		//=================================================================================
		private void OnUpdate(float dt)
		{
			// The stopwatch times the whole update, background pass included, for the 200
			// millisecond limit below.
			_sw.Start();

            foreach(IJob job in CopyJobsNotDone(_backgroundThreadJobs))
            {
                switch(job.State)
                {
                    case JobState.Pending:
                    {
                        // A job that may not execute stays Pending until it may.
                        if(!job.MayExecute)
                            break;
                        job.Init();
                        // Init runs here on the update thread, so the job is already Enqueued, and
                        // not picked up again, before the pool thread calls Execute.
                        ThreadPool.QueueUserWorkItem(_ => job.Execute());
                        break;
                    }
                    
                    case JobState.CoroutinePending:
                    {
                        // The coroutine of a background job is started from the update thread, not
                        // from the pool thread that ran ExecuteJob.
                        _coroutiner.StartCoroutine(job.Coroutine);
                        break;
                    }
                }
            }
            
            
            
            foreach(IJob job in CopyJobsNotDone(_mainThreadJobs))
            {
                switch(job.State)
                {
                    case JobState.Pending:
                    {
                        // A job that may not execute stays Pending until it may.
                        if(!job.MayExecute)
                            break;
                        job.Init();
                        job.Execute();
                        break;
                    }
                    
                    case JobState.CoroutinePending:
                    {
                        _coroutiner.StartCoroutine(job.Coroutine);
                        break;
                    }
                }
                
                
				// Checked after each main-thread job: once over 200 ms, the remaining jobs wait
				// for later updates, still Pending. A single slow job is never cut short.
				if(_sw.ElapsedMilliseconds > 200)
				{
					break;
				}
			}

			_sw.Reset();
		}
        
        
		//=================================================================================
		private static IJob[] CopyJobsNotDone(List<IJob> jobs)
		{
			// OnUpdate walks a copy, so a job may be created from any thread, or by a job during
			// the update; done jobs are dropped from the list.
			lock(jobs)
			{
				// Removing done jobs keeps the lists from growing; a job that finished on a pool
				// thread is dropped on the next update.
				jobs.RemoveAll(job => job.State == JobState.Done);
				return jobs.ToArray();
			}
		}
        
        
		IUpdateProvider _updater = null;
        IStartCoroutinePovider _coroutiner = null;
		System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
	}
}
