/*
 * Declares the services the job system depends on. One is an update provider that calls back with
 * a float and hands out a Guid token for unregistering; the other starts coroutines from a factory
 * returning an IEnumerator.
 */
using System;

namespace GalsaNia.JobSystem
{
	//=================================================================================
	public enum UpdateType
	{
		Timed,
		TimedEditor,
		Late,
		Fixed
	}
    
    
	//=================================================================================
	public enum UpdatePriority
	{
		Essential,
		Required,
		Optional
	}

    
	//=================================================================================
    public interface IUpdateProvider
    {
        /// <summary>
        /// JobSystem registers with Timed, Essential and updateInEditor set to true.
        /// </summary>
        Guid RegisterUpdate(Action<float> callback, UpdateType type = UpdateType.Timed, UpdatePriority priority = UpdatePriority.Essential, bool updateInEditor = false);
        void UnregisterUpdate(Guid token);
        void UnregisterAll(object target);
    }
    
    
	//=================================================================================
    public interface IStartCoroutinePovider
    {
        void StartCoroutine(Func<System.Collections.IEnumerator> coroutine);
    }
}
