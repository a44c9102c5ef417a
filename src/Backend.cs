/*
 * Holds one process-wide Backend that bundles the data stores built over a shared database, a
 * scheduling database, a task database and an optional message queue. Start builds the instance
 * and starts a timer that compares the configured connection strings with the ones last used at
 * each RefreshInterval. On a change, or when a configured queue is not connected, Refresh rebuilds
 * the instance, raising Refreshing before the rebuild and Refreshed after it. Readers go through
 * Current under a read lock while rebuilds take the write lock. Start, Stop and Refresh are kept
 * from interleaving by a monitor on the same lock object, and Stop disposes the instance and the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Diag = System.Diagnostics;
using Pulse.Data;
using Pulse.IO;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;
using Pulse.Apps.Tasks;

namespace Pulse
{
    public class Backend : IDisposable
    {
        /// <summary>
        /// In milliseconds, used as both the first delay and the period of the configuration timer,
        /// so the first check runs 10 seconds after Start.
        /// </summary>
        public const int RefreshInterval = 10 * 1000; // 10 seconds

        #region Fields

        //---------------------------------------------------------------------
        FeedStore _feedStore;
        /// <summary>
        /// Each store below is created once per Backend instance in the constructor, and a rebuild
        /// replaces the whole set rather than individual stores.
        /// </summary>
        AccountStore _accountStore;
        SettingsStore _settingsStore;
        ActivityStore _activityStore;
        MailStore _mail;
        NotificationStore _notifications;
        AccessStore _access;
        FileStore _files;
        ReportStore _reports;
        LogStore _logs;
        IDatabase _database;
        ISchedulingDatabase _schedulingDatabase;
        Scheduler _scheduler;
        TaskStore _tasks;
        IQueue _queue;

        //---------------------------------------------------------------------
        static Backend _current;
        /// <summary>
        /// The connection strings the current instance was built from, compared with configuration
        /// on each tick. They are not updated while the configured database connection string is
        /// null, so they keep the values of the last build.
        /// </summary>
        static string _currentConnectionString;
        static string _currentQueueConnectionString;
        /// <summary>
        /// Created in Start and disposed in Stop.
        /// </summary>
        static Timer _checkConfigTimer;
        static bool _started;
        /// <summary>
        /// Used in two ways: its read and write locks guard _current, and the object itself is the
        /// monitor that keeps Start, Stop and Refresh from interleaving.
        /// </summary>
        static ReaderWriterLockSlim _currentRWLock = new ReaderWriterLockSlim();

        #endregion

        #region Helpers

        //---------------------------------------------------------------------
        static void checkAndRefreshConfiguration(object state)
        {
            // Runs on a thread-pool thread at every timer tick.
            try
            {
                // Three triggers: the database string changed, the queue string changed, or a
                // queue is configured but there is no instance, or the instance has no queue, or
                // its queue reports not connected. The last case retries a queue that failed to
                // connect. For example, if the broker was down at Start, Queue is null and every
                // tick calls Refresh until a connect succeeds.
                if (_currentConnectionString != PulseConfiguration.Current.ConnectionString
                    || _currentQueueConnectionString != PulseConfiguration.Current.QueueConnectionString
                    || (PulseConfiguration.Current.QueueConnectionString != null && (_current == null || _current.Queue == null || !_current.Queue.IsConnected)))
                {
                    // No rebuild happens while the database connection string is null, so the
                    // existing instance is kept.
                    if (PulseConfiguration.Current.ConnectionString != null)
                    {
                        Diag.Utility.Trace(TraceEventType.Verbose, 10007, null, null, "Database or queue configuration change detected");
                        Refresh();
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is traced and swallowed so the timer keeps ticking, since an
                // exception escaping a timer callback would end the process.
                Diag.Utility.Trace(TraceEventType.Error, 0, e, new Dictionary<string, string>(), "Unable to check and refresh config");
            }
        }

        #endregion

        #region Properties

        //---------------------------------------------------------------------
        public FeedStore Feeds { get { return _feedStore; } }
        public AccountStore Accounts { get { return _accountStore; } }
        public SettingsStore Settings { get { return _settingsStore; } }
        public ActivityStore Activities { get { return _activityStore; } }
        public MailStore Mail { get { return _mail; } }
        public NotificationStore Notifications { get { return _notifications; } }
        public AccessStore Access { get { return _access; } }
        public FileStore Files { get { return _files; } }
        public ReportStore Reports { get { return _reports; } }
        public LogStore Logs { get { return _logs; } }
        public IDatabase Database { get { return _database; } }
        public ISchedulingDatabase SchedulingDatabase { get { return _schedulingDatabase; } }
        public Scheduler Scheduler { get { return _scheduler; } }
        public TaskStore Tasks { get { return _tasks; } }

        //---------------------------------------------------------------------
        public IQueue Queue { get { return _queue; } }

        //---------------------------------------------------------------------
        public static Backend Current
        {
            get
            {
                // The read lock makes callers wait while initCurrent swaps the instance.
                _currentRWLock.EnterReadLock();

                try
                {
                    // Throws before Start and after Stop even if an instance exists. Once started,
                    // it can still return null when no database connection string was configured.
                    if (!_started)
                        throw new InvalidOperationException("Backend is not started");

                    return _current;
                }

                finally
                {
                    _currentRWLock.ExitReadLock();
                }
            }
        }

        //---------------------------------------------------------------------
        public static bool Started
        {
            get
            {
                // Read without taking any lock.
                return _started;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Backing delegate for Refreshed. Add and remove update it without locks.
        /// </summary>
        static EventHandler _refreshed;

        //---------------------------------------------------------------------
        public static event EventHandler Refreshed
        {
            add
            {
                EventHandler oldValue, newValue;
                // Compare-and-swap loop: it combines onto a snapshot and publishes only if no
                // other thread changed the field in the meantime, otherwise it retries with the
                // new value. Delegates are immutable, so a lost race cannot corrupt the handler
                // list.
                do
                {
                    oldValue = _refreshed;
                    newValue = (EventHandler)Delegate.Combine(oldValue, value);
                }
                while (Interlocked.CompareExchange(ref _refreshed, newValue, oldValue) != oldValue);
            }

            remove
            {
                EventHandler oldValue, newValue;
                // Same retry loop as add, with Delegate.Remove in place of Combine.
                do
                {
                    oldValue = _refreshed;
                    newValue = (EventHandler)Delegate.Remove(oldValue, value);
                }
                while (Interlocked.CompareExchange(ref _refreshed, newValue, oldValue) != oldValue);
            }
        }

        /// <summary>
        /// Backing delegate for Refreshing, updated with the same lock-free pattern as Refreshed.
        /// </summary>
        static EventHandler _refreshing;

        //---------------------------------------------------------------------        
        public static event EventHandler Refreshing
        {
            add
            {
                EventHandler oldValue, newValue;
                do
                {
                    oldValue = _refreshing;
                    newValue = (EventHandler)Delegate.Combine(oldValue, value);
                }
                while (Interlocked.CompareExchange(ref _refreshing, newValue, oldValue) != oldValue);
            }

            remove
            {
                EventHandler oldValue, newValue;
                do
                {
                    oldValue = _refreshing;
                    newValue = (EventHandler)Delegate.Remove(oldValue, value);
                }
                while (Interlocked.CompareExchange(ref _refreshing, newValue, oldValue) != oldValue);
            }
        }

        #endregion

        #region Methods

        //---------------------------------------------------------------------
        public static void Start()
        {
            // The monitor keeps Start, Stop and Refresh from interleaving. The reader-writer lock
            // taken inside initCurrent is a separate mechanism, so taking it here does not
            // conflict.
            lock (_currentRWLock)
            {
                if (_started)
                    throw new InvalidOperationException("Backend is already started");

                Diag.Utility.Trace(TraceEventType.Verbose, 10007, null, null, "Starting backend");

                // Built before the timer exists, so no tick can run during the first build.
                initCurrent();

                _checkConfigTimer = new Timer(checkAndRefreshConfiguration, null, RefreshInterval, RefreshInterval);

                // Set last, so Current keeps throwing until both the instance and the timer are in
                // place.
                _started = true;
            }
        }

        //---------------------------------------------------------------------
        public static void Stop()
        {
            lock (_currentRWLock)
            {
                if (!_started)
                    throw new InvalidOperationException("Backend is not started");

                Diag.Utility.Trace(TraceEventType.Verbose, 10007, null, null, "Stopping backend");

                // Current is readable here because _started is still true. Dispose disconnects the
                // instance's queue.
                if (Backend.Current != null)
                {
                    Backend.Current.Dispose();
                }

                _current = null;

                // Stops future ticks of the configuration check.
                _checkConfigTimer.Dispose();

                _checkConfigTimer = null;

                _started = false;
            }
        }

        //---------------------------------------------------------------------
        static void initCurrent()
        {
            // The write lock excludes every Current reader while the old instance is disposed and
            // the new one built, so no caller obtains an instance in the middle of the swap.
            _currentRWLock.EnterWriteLock();

            try
            {
                // The old instance is disposed first, closing its queue connection before a new
                // one is opened.
                if (_current != null)
                    _current.Dispose();

                _current = null;

                // Without a database connection string no instance is built, and the remembered
                // connection strings keep their previous values.
                if (PulseConfiguration.Current.ConnectionString == null)
                {
                    _current = null;
                }

                else
                {
                    string connectionString = PulseConfiguration.Current.ConnectionString;
                    string queueConnectionString = PulseConfiguration.Current.QueueConnectionString;

                    IDatabase database = DatabaseFactory.Create(connectionString);
                    ISchedulingDatabase schedulingDatabase = SchedulingDatabaseFactory.Create(connectionString);
                    IQueue queue = null;

                    if (queueConnectionString != null)
                    {
                        try
                        {
                            // The queue is created with the configured NewId topic and connected
                            // right away.
                            AmqpQueue amqpQueue = new AmqpQueue(queueConnectionString, PulseConfiguration.Current.QueueTopics.NewId, false, false);
                            amqpQueue.Connect();
                            // Reached only when Connect returns. A QueueConnectException leaves
                            // queue null and the instance is built without it, and the timer later
                            // notices the missing queue and rebuilds.
                            queue = amqpQueue;
                        }

                        catch (QueueConnectException)
                        {
                            // queue service is not available
                        }
                    }

                    // The task database comes from its own factory over the same connection
                    // string.
                    _current = new Backend(
                        database,
                        Pulse.Apps.Tasks.Data.DatabaseFactory.Create(connectionString),
                        schedulingDatabase,
                        queueConnectionString,
                        queue
                        );
                    // Recorded only after a successful build. The queue string is stored even if
                    // connecting failed, so the retry is driven by the timer's not-connected
                    // condition rather than by a string mismatch.
                    _currentConnectionString = connectionString;
                    _currentQueueConnectionString = queueConnectionString;
                }
            }

            finally
            {
                _currentRWLock.ExitWriteLock();
            }
        }

        //---------------------------------------------------------------------
        public static void Refresh()
        {
            Diag.Utility.Trace(TraceEventType.Verbose, 10007, null, null, "Backend refresh");
            EventHandler refreshing;
            EventHandler refreshed;

            // Handlers of both events run while this monitor is held.
            lock (_currentRWLock)
            {
                // Copying to a local before the null check means a concurrent remove cannot clear
                // the delegate between the check and the call.
                refreshing = _refreshing;

                if (refreshing != null)
                {
                    // Raised before the old instance is disposed, so handlers can still act on it.
                    // The sender is null because the event is static.
                    refreshing(null, EventArgs.Empty);
                }

                initCurrent();

                // Raised after the new instance is published, so a handler reading Current gets
                // the new instance or null.
                refreshed = _refreshed;

                if (refreshed != null)
                {
                    refreshed(null, EventArgs.Empty);
                }
            }
        }

        #endregion

        //---------------------------------------------------------------------
        public Backend(
            IDatabase database,
            Pulse.Apps.Tasks.Data.IDatabase taskDatabase,
            ISchedulingDatabase schedulingDatabase, 
            string queueConnectionString, 
            IQueue queue = null
            )
        {
            // Stores are built in dependency order, each receiving ones created before it (for
            // example, MailStore takes the settings store, and AccountStore takes mail and
            // settings). Moving a line above its dependencies would pass null fields.
            _database = database;
            _schedulingDatabase = schedulingDatabase;

            // The scheduler is given the queue connection string, not the connected queue.
            _scheduler = new Scheduler(_schedulingDatabase, queueConnectionString, PulseTaskInformation.Instance);

            // The queue passed to stores may be null when none was configured or connecting
            // failed.
            _settingsStore = new SettingsStore(database, schedulingDatabase, queueConnectionString, queue);
            _mail = new MailStore(database, schedulingDatabase, queueConnectionString, queue, _settingsStore);
            _accountStore = new AccountStore(database, schedulingDatabase, queueConnectionString, queue, _mail, _settingsStore);
            _notifications = new NotificationStore(database, schedulingDatabase, _accountStore, _mail, _settingsStore);
            _access = new AccessStore(database, _accountStore, _settingsStore);
            _feedStore = new FeedStore(database, schedulingDatabase, queueConnectionString, queue, _accountStore, _mail, _notifications, _settingsStore);
            _activityStore = new ActivityStore(database, schedulingDatabase, queueConnectionString, queue, _accountStore, _feedStore, _notifications, _settingsStore);
            _reports = new ReportStore(database, _activityStore);
            _files = new FileStore(database);
            _logs = new LogStore(database, _settingsStore);
            _tasks = new TaskStore(taskDatabase);

            // Kept so Dispose can disconnect it.
            _queue = queue;
        }

        //---------------------------------------------------------------------
        public void Dispose()
        {
            // Only the queue connection is closed; stores and databases are not touched.
            if (_queue != null)
                _queue.Disconnect();
        }
    }
}
