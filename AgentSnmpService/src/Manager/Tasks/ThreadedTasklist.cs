using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Agent.SnmpService.Manager.Tasks
{
    /// <summary>
    /// Manager that does thraded tasklists
    /// </summary>
    public class ThreadedTasklist
    {
        /// <summary>
        /// True when we are terminating from a user request
        /// </summary>
        public volatile bool Terminating;

        /// <summary>
        /// True when threaded tasks are done
        /// </summary>
        public volatile bool Done;

        /// <summary>
        /// Max threads
        /// </summary>
        private int _maxThreads = 64;


        /// <summary>
        /// MAx Threads
        /// </summary>
        protected int MaxThreads { get { return _maxThreads; } set { if (value > 0 && value < 64) { _maxThreads = value; } } }

        /// <summary>
        /// Number of actual threads
        /// </summary>
        private int _numThreads = 20;

        /// <summary>
        /// Number of actual threads
        /// </summary>
        public int NumThreads { get { return _numThreads; } set { if (value > 0 && value < MaxThreads) { _numThreads = value; } } }

        /// <summary>
        /// Set if we are working
        /// </summary>
        // ReSharper disable InconsistentNaming
        // ReSharper disable UnusedMember.Global
        // ReSharper disable MemberCanBePrivate.Global
        public bool IsWorking { get { return _managerThread != null && !Done; } }
        // ReSharper restore MemberCanBePrivate.Global
        // ReSharper restore UnusedMember.Global
        // ReSharper restore InconsistentNaming
        /// <summary>
        /// Array of events
        /// </summary>
        private ManualResetEvent[] _resetEvents;

        /// <summary>
        /// The thread that is managing our tasks
        /// </summary>
        private Thread _managerThread;

        /// <summary>
        /// Thread running all the WorkItems
        /// </summary>
        private IEnumerator<object> _iter;

        /// <summary>
        /// Task object that is requesting these threads
        /// </summary>
        private Tasklist _tasks;

        /// <summary>
        /// Primary logger
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(ThreadedTasklist));

        /// <summary>
        // terminate the threaded process
        /// </summary>
        public void Terminate()
        {
            // Waits only while the manager thread is alive. RunTasks clears Terminating after all
            // workers have stopped and OnListFinished has run.
            if (_managerThread != null && (_managerThread.ThreadState == ThreadState.Running ||
                                          _managerThread.ThreadState == ThreadState.WaitSleepJoin))
            {
                Terminating = true;
                _log.Info("Closing taskmgr threads...");
                // A manager thread that ended just before Terminating was set never clears it.
                while (Terminating && _managerThread.IsAlive)
                {
                    Thread.Sleep(50);
                }
                Terminating = false;
                _log.Info("Closed taskmgr threads...");
            }

            // Runs whether or not the wait above happened, once a run has handed in its tasks.
            if (_tasks != null && _tasks.OnListTerminated != null)
            {
                _log.Info("onTerminated()...");
                _tasks.OnListTerminated();
            }
            _log.Info("Terminate() done.");
        }

        /// <summary>
        /// Start running threaded code
        /// </summary>
        /// <param name="tasks"></param>
        // ReSharper disable InconsistentNaming
        // ReSharper disable MemberCanBePrivate.Global
        public void RunWork(Tasklist tasks) 
        // ReSharper restore MemberCanBePrivate.Global
        // ReSharper restore InconsistentNaming
        {
            // Reset before the thread starts so that IsWorking reads true right away.
            Done = false;
            _managerThread = new Thread(RunTasks);
            _managerThread.Start(tasks);
        }

        /// <summary>
        /// Start running threaded code
        /// </summary>
        /// <param name="T"></param>
        // ReSharper disable InconsistentNaming
        // ReSharper disable MemberCanBePrivate.Global
        public void RunTasks(object T)
        // ReSharper restore MemberCanBePrivate.Global
        // ReSharper restore InconsistentNaming
        {
            // NumThreads pool workers share one enumerator, and each keeps pulling items until it
            // is exhausted or Terminating is set. NumThreads stays below 64, which keeps the
            // WaitAll below within its handle limit.
            try
            {
                // bring in our tasks
                _tasks = T as Tasklist;

                // start up
                _log.Info("Starting discovery");

                // reset all the events
                _resetEvents = new ManualResetEvent[NumThreads];

                // set up our thread pool
                ThreadPool.SetMaxThreads(MaxThreads, MaxThreads);

                // initialize iteration
                _iter = _tasks.WorkObjects.GetEnumerator();

                // launch items to be executed in thread pool
                for (var i = 0; i < NumThreads; i++)
                {
                    // Each worker gets its own event. The index passed to the work item selects
                    // which one it sets.
                    _resetEvents[i] = new ManualResetEvent(false);

                    ThreadPool.QueueUserWorkItem(WorkItemArrived, i);
                }

                // wait for completion of first go
                WaitHandle.WaitAll(_resetEvents);
                // Cleared only after every worker has signalled, so no worker is still reading it.
                _iter = null;
                foreach (var resetEvent in _resetEvents)
                    resetEvent.Close();

                _log.Info("Finished discovery");

                // if this thread finishes because it thinks its done, notify
                if (_tasks.OnListFinished != null)
                {
                    _tasks.OnListFinished();
                }

                // Clearing this flag releases the wait loop in Terminate. It comes after
                // OnListFinished so that Terminate also waits for that callback.
                if (Terminating)
                {
                    Terminating = false;
                }

                // WorkObjects is emptied before Done is set, so IsWorking turns false only after
                // the run is fully finished.
                _log.Info("Done running tasks");

                // reset our tasks
                _tasks.WorkObjects = new List<object>();

                // set done
                Done = true;
            }
            catch (Exception e)
            {
                // On this path Done stays false, so IsWorking keeps reporting true.
                _log.Fatal("Error running tasks", e);
                throw;
            }
        }

        /// <summary>
        /// Takes the next work item off the enumerator the workers share, one worker at a time.
        /// </summary>
        private bool NextItem(out object item)
        {
            lock (_iter)
            {
                var more = _iter.MoveNext();
                item = more ? _iter.Current : null;
                return more;
            }
        }

        /// <summary>
        /// Work item that has arrived
        /// </summary>
        /// <param name="o"></param>
        public void WorkItemArrived(object o)
        {
            // Each item runs on its own thread, which this worker joins before taking the next
            // item. Concurrency is therefore bounded by NumThreads.
            var index = (int)o;

            // loop through the work items
            object current;
            while (NextItem(out current) && !Terminating)
            {
                Thread th;
                // Held in a per-iteration local so the delegate runs this item and not a later
                // one.
                var workItem = current;
                ThreadStart workerExecution = delegate
                {
                    _tasks.OnItemArrived(workItem);
                };
                // With no handler, items are still consumed but nothing runs.
                if (_tasks.OnItemArrived != null)
                {
                    // allow it to timeout thread if it doesnt quit within 2 minutes
                    if (workItem != null)
                    {
                        try
                        {
                            th = new Thread(workerExecution);
                            th.Start();
                            if (!th.Join(TimeSpan.FromMinutes(2)))
                            {
                                // A handler still running after two minutes is aborted, and this
                                // worker moves on to the next item.
                                th.Abort();
                                _log.ErrorFormat("Polling thread [{0}] timed out", index);
                            }
                        }
                        catch (Exception exc)
                        {
                            _log.Error("Error executing work item", exc);
                        }
                    }
                    else
                    {
                        _log.Warn("null queue item!");
                    }
                }
            }
            // Signals that this worker is finished. WaitAll in RunTasks needs all NumThreads
            // events to be set.
            _resetEvents[index].Set();
        }
    }
}
