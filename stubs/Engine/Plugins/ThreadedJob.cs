// Stand-in for ThreadedJob, the common Unity helper that runs a job on a background thread:
// Start runs ThreadFunction on a new thread; Update, called from the main loop, answers false
// while it runs, and once it is done calls OnFinished and answers true. m_Handle is the lock
// guarding the done flag, protected so a job can lock it too. An exception thrown by the job is
// logged and ends the thread without marking it done, as Unity's player treats a thread's error.
using System;
using System.Threading;
using UnityEngine;

public class ThreadedJob
{
    protected object m_Handle = new object();
    bool done;
    Thread thread;

    public virtual void Start()
    {
        thread = new Thread(Run) { IsBackground = true };
        Interlocked.Increment(ref EngineHost.inFlight);
        thread.Start();
    }

    void Run()
    {
        try
        {
            ThreadFunction();
            lock (m_Handle) done = true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        finally
        {
            Interlocked.Decrement(ref EngineHost.inFlight);
        }
    }

    protected virtual void ThreadFunction() { }

    protected virtual void OnFinished() { }

    public virtual bool Update()
    {
        bool finished;
        lock (m_Handle) finished = done;
        if (finished) OnFinished();
        return finished;
    }
}
