using System;

namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// Shares one disposable resource between several holders. Each holder requests a handle, and
    /// the resource is disposed when the last handle is disposed.
    /// </summary>
    public class HandledRessource<T> where T : IDisposable
    {
        T ressource;
        int handles = 0;

        public HandledRessource(T ressource)
        {
            this.ressource = ressource;
        }

        public Handle RequestHandle()
        {
            lock (this)
            {
                handles++;
            }
            return new Handle(this);
        }

        void release()
        {
            lock (this)
            {
                handles--;
                if (handles == 0)
                {
                    ressource.Dispose();
                }
            }
        }

        public class Handle : IDisposable
        {
            HandledRessource<T> owner;
            bool disposed = false;

            internal Handle(HandledRessource<T> owner)
            {
                this.owner = owner;
            }

            public T GetRessource()
            {
                return owner.ressource;
            }

            /// <summary>
            /// A handle releases the resource once, however often it is disposed.
            /// </summary>
            public void Dispose()
            {
                lock (this)
                {
                    if (disposed)
                    {
                        return;
                    }
                    disposed = true;
                }
                owner.release();
            }
        }
    }
}
