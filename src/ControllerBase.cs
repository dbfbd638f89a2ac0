using System;
using Torrimex.Cip.RemotingInterfaces;

namespace Torrimex
{
    /// <summary>
    /// The lifecycle shared by the service's controllers. They are published over remoting for the
    /// whole life of the service, so they hold no lease.
    /// </summary>
    public abstract class ControllerBase : MarshalByRefObject, IController, IDisposable
    {
        private bool mIsRunning;

        public bool IsRunning
        {
            get { return mIsRunning; }
        }

        public void Start()
        {
            if (!mIsRunning)
            {
                OnStart();
                mIsRunning = true;
            }
        }

        public void Stop()
        {
            if (mIsRunning)
            {
                mIsRunning = false;
                OnStop();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnStop()
        {
        }
    }
}
