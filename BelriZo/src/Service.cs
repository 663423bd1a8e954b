using System;
using System.Threading;
using Microsoft.Win32;

namespace BelriZo
{
    /// <summary>
    /// A named mutex, named after this type, marks one running instance across processes.
    /// </summary>
    public class Service : IDisposable
    {
        private Mutex mutex;

        public bool IsRunning
        {
            get 
            {
                // A 1 ms probe: success means no one else held the mutex, so it is released at
                // once. Mutex ownership is recursive, so a thread that already owns it always gets
                // false.
                if (mutex.WaitOne(1))
                {
                    mutex.ReleaseMutex();
                    return false;
                }
                else return true;
            }
        }

        public Service()
        {
                // Ownership is taken only by Start, so that Stop leaves the mutex free; other
                // processes see it as running while this one holds it.
                mutex = new Mutex(false, this.GetType().FullName );
        }

        public bool Start()
        {
            // Waits up to 1 s for ownership.
            if (mutex.WaitOne(1000))
            {
                return true;
            }
            else return false;
        }

        public void Stop()
        {
            mutex.ReleaseMutex();          
        }

        public void Dispose()
        {
            try
            {
                mutex.Close();
            }
            catch
            { 
                // no problem
            }
        }

    }
}
