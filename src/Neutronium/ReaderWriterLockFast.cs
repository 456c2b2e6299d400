using System.Threading;

namespace Neutronium
{
    /// <summary>
    /// This class provides synchronization for when a thread wants to modify a shared variable while
    /// other threads want to read the shared variable.
    /// </summary>
    public class ReaderWriterLockFast
    {
        /// <summary>
        /// Flag that tells if a write lock is pending
        /// </summary>
        private volatile bool writepending;

        /// <summary>
        /// Save the number of readers reading
        /// </summary>
        private volatile int readercount;

        /// <summary>
        /// Lock to the shared variable
        /// </summary>
        private volatile int mainlock;

        /// <summary>
        /// Save the number of threads waiting for a write
        /// </summary>
        private volatile int writewaitwaiters;

        /// <summary>
        /// This is the objects to lock/release when waiting for a write lock
        /// </summary>
        private readonly object writewait = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public ReaderWriterLockFast()
        {
        }

        /// <summary>
        /// This method is used to get the main lock
        /// </summary>
        private void EnterMainLock()
        {
            // mainlock guards readercount, writepending and writewaitwaiters. Exchange returning 0
            // means this thread took it, and writing 0 releases it. Backoff spins 1, 2, 4, 8, 16,
            // then sleeps.
            if (Interlocked.Exchange(ref mainlock, 1) != 0)
            {
                Thread.SpinWait(1);
                int sleepms = 1;
                while (true)
                {
                    // if still locked spin 1
                    if (Interlocked.Exchange(ref mainlock, 1) == 0)
                    {
                        break;
                    }
                    Thread.SpinWait(1);

                    // if still locked spin 2
                    if (Interlocked.Exchange(ref mainlock, 1) == 0)
                    {
                        break;
                    }
                    Thread.SpinWait(2);

                    // if still locked spin 4 
                    if (Interlocked.Exchange(ref mainlock, 1) == 0)
                    {
                        break;
                    }
                    Thread.SpinWait(4);

                    // if still locked spin 8
                    if (Interlocked.Exchange(ref mainlock, 1) == 0)
                    {
                        break;
                    }
                    Thread.SpinWait(8);

                    // if still locked spin 16
                    if (Interlocked.Exchange(ref mainlock, 1) == 0)
                    {
                        break;
                    }
                    Thread.SpinWait(16);

                    // if still locked thread give up timeslice with sleep
                    if (Interlocked.Exchange(ref mainlock, 1) == 0)
                    {
                        break;
                    }

                    // Doubled before use, so sleeps run 2, 4 … up to 128 ms.
                    sleepms *= 2;
                    if (sleepms > 128)
                    {
                        sleepms = 128;
                    }
                    Thread.Sleep(sleepms);
                }
            }
        }

        /// <summary>
        /// This method is called when acquiring a read lock
        /// </summary>
        public void ReadLock()
        {
            EnterMainLock();
            // New readers are held back while a writer is pending, even before existing readers
            // finish, so a stream of readers cannot hold off a writer.
            if (!writepending)
            {
                readercount++;
                mainlock = 0;
            }
            else
            {
                // writewait is taken and this waiter counted before mainlock is released, so
                // WriteUnlock, which reads the count under mainlock, cannot miss it, and must take
                // writewait to PulseAll, so its pulse cannot land before this thread is in Wait.
                Monitor.Enter(writewait);
                writewaitwaiters++;
                mainlock = 0;
                Monitor.Wait(writewait);
                writewaitwaiters--;
                Monitor.Exit(writewait);
                // After waking it retries from the start, since another writer may be pending by
                // then.
                ReadLock();
            }
        }

        /// <summary>
        /// This method is called when releasing a read lock
        /// </summary>
        public void ReadUnlock()
        {
            // Must pair with an earlier ReadLock.
            EnterMainLock();
            try
            {
                readercount--;
            }
            finally
            {
                mainlock = 0;
            }
        }

        /// <summary>
        /// This method is called when acquiring a write lock
        /// </summary>
        public void WriteLock()
        {
            EnterMainLock();
            WriteLockHoldingMainLock();
        }

        /// <summary>
        /// This method is called when releasing a write lock
        /// </summary>
        public void WriteUnlock()
        {
            EnterMainLock();
            // Clears the flag under mainlock, then wakes readers parked on writewait.
            writepending = false;
            if (writewaitwaiters > 0)
            {
                Monitor.Enter(writewait);
                mainlock = 0;
                Monitor.PulseAll(writewait);
                Monitor.Exit(writewait);
            }
            else
            {
                mainlock = 0;
            }
        }

        /// <summary>
        /// This method is called when changing a read lock to a write lock and should
        /// have higher priority than a simple write lock
        /// </summary>
        public void ChangeReadToWriteLock()
        {
            // Drops this thread's own read count first. Otherwise the reader-drain loop would wait
            // on that read forever.
            EnterMainLock();
            readercount--;
            WriteLockHoldingMainLock();
        }

        /// <summary>
        /// This method is called when acquiring a write lock when having the main lock
        /// </summary>
        private void WriteLockHoldingMainLock()
        {
            // Phase one waits until no other writer is pending, then claims writepending. Phase
            // two waits for current readers to leave. mainlock is released during every wait so
            // readers can unlock.
            int usleep = 1;
            int sleepms = 1;
            while (true)
            {
                if (writepending)
                {
                    mainlock = 0;
                    // Spins 2, 4 … 32 iterations, then sleeps 2 ms doubling up to 128.
                    if (usleep <= 16)
                    {
                        usleep *= 2;
                        Thread.SpinWait(usleep);
                    }
                    else
                    {
                        sleepms *= 2;
                        if (sleepms > 128)
                        {
                            sleepms = 128;
                        }
                        Thread.Sleep(sleepms);
                    }
                    EnterMainLock();
                }
                else
                {
                    writepending = true;
                    break;
                }
            }
            usleep = 1;
            sleepms = 1;
            while (true)
            {
                if (readercount > 0)
                {
                    mainlock = 0;
                    if (usleep <= 16)
                    {
                        usleep *= 2;
                        Thread.SpinWait(usleep);
                    }
                    else
                    {
                        sleepms *= 2;
                        if (sleepms > 128)
                        {
                            sleepms = 128;
                        }
                        Thread.Sleep(sleepms);
                    }
                    EnterMainLock();
                }
                else
                {
                    break;
                }
            }
            // The write lock is held through writepending, not mainlock, so mainlock is released
            // here.
            mainlock = 0;
        }
    }
}
