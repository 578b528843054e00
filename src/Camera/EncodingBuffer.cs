/*
 * Runs a bounded producer-consumer queue between frame capture and an encoder. The constructor
 * starts as many worker threads as the encoder reports, each looping on a blocking take, encoding
 * the element and disposing its image handle, while add holds back the producer when system memory
 * use passes the configured share. finish marks the queue complete, waits on a background thread
 * for every worker to drain and exit, then finishes the encoder, runs the given action and closes
 * the modal progress window that finish opens on the UI thread. Each add and take reports the
 * buffer fill fraction through the callback.
 */
using AstroPhotoCapture.Codecs;
using AstroPhotoCapture.View;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace AstroPhotoCapture.Camera
{
    public class EncodingBuffer
    {
        /// <summary>
        /// Share of total physical memory, in percent, that toWait and calculateBufferSize treat as
        /// the budget.
        /// </summary>
        float memoryPercentage;
        BufferChangedCallback bufferChangedCallback;
        Encoder encoder;
        BlockingCollection<EncodingBufferElement> queue;
        Thread[] threads;
        BufferWindow bufferWindow;
        bool encodingFinished;

        public EncodingBuffer(Encoder encoder, BufferChangedCallback bufferChangedCallback, float memoryPercentage)
        {
            this.memoryPercentage = memoryPercentage;
            this.bufferChangedCallback = bufferChangedCallback;
            this.encoder = encoder;
            // Capacity 1000: once full, Add blocks the producer until a worker takes an element,
            // independent of the memory check.
            this.queue = new BlockingCollection<EncodingBufferElement>(1000);
            this.threads = new Thread[encoder.ThreadCount];

            for (var i = 0; i < encoder.ThreadCount; i++)
            {
                // Workers start right away and wait in Take until elements arrive; BelowNormal
                // lets normal-priority threads run ahead of them.
                var thread = new Thread(Encode);
                threads[i] = thread;
                threads[i].Priority = ThreadPriority.BelowNormal;
                thread.Start();
            }
        }

        private void Encode()
        {
            while (true)
            {
                var element = get();
                // A null from get means the queue was completed and emptied, so the worker exits
                // and finish can join it.
                if (element == null)
                {
                    break;
                }

                // The handle is disposed after encoding, also when Encode throws.
                using (element.CameraImage)
                {
                    encoder.Encode(element);
                }
            }
        }

        internal void add(EncodingBufferElement scheduleElement)
        {
            // While the memory check holds, the producer polls every 100 ms and forces a
            // collection so freed frames are reclaimed before the next check.
            while (toWait())
            {
                Thread.Sleep(100);
                GC.Collect();
            }

            // The lock orders this Add against CompleteAdding in finish and keeps each element's
            // add and callback together.
            lock (this)
            {

                queue.Add(scheduleElement);
                bufferChangedCallback.Invoke(calculateBufferSize());

            }
        }

        private bool toWait()
        {
            // True when the used fraction of physical memory reaches the limit: with 80 %, 16 GB
            // total and 2 GB free, 0.8 <= 0.875, so the producer waits.
            var mem = (memoryPercentage / 100d) <= (1 - ((float)Service.StorageService.Instance.AvailablePhysicalMemory / Service.StorageService.Instance.TotalPhysicalMemory));
            // An empty queue never waits, so at least one element can always be queued even under
            // memory pressure.
            return queue.Count > 0 && mem;
        }

        private EncodingBufferElement get()
        {
            try
            {
                var element = queue.Take();
                if (bufferWindow != null)
                {
                    // The window is a UI object, so its value is set on the UI thread; Invoke
                    // blocks this worker until that is done.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        bufferWindow.CurrentValue = queue.Count;
                    });
                }

                bufferChangedCallback.Invoke(calculateBufferSize());

                return element;
            }
            catch (InvalidOperationException)
            {
                // Take throws InvalidOperationException once CompleteAdding was called and the
                // queue is empty; null tells Encode to stop.
                Console.WriteLine("That's All!");
                return null;
            }
        }

        /// <summary>
        /// The budget is the configured share of total memory minus what other processes use, and
        /// the result is this process's private bytes over that budget. E.g. 16 GB total at 50 %
        /// gives 8 GB; with 6 GB used and 2 GB own, others hold 4 GB, the budget is 4 GB and the
        /// result 0.5. Only the upper end is clamped, to 1.
        /// </summary>
        private float calculateBufferSize()
        {
            long usage = Process.GetCurrentProcess().PrivateMemorySize64;
            var memoryProcesses = (float)(Service.StorageService.Instance.TotalPhysicalMemory - Service.StorageService.Instance.AvailablePhysicalMemory) - usage;
            var bufferMemory = (Service.StorageService.Instance.TotalPhysicalMemory * memoryPercentage / 100f) - memoryProcesses;
            var percentage = usage / bufferMemory;

            if (percentage > 1)
            {
                return 1;
            }

            return percentage;
        }

        internal void finish(Action action)
        {
            lock (this)
            {

                // Workers drain what is left; Take throws only once the queue is also empty, which
                // ends each worker loop.
                queue.CompleteAdding();

            }

            // Runs on its own thread so this method can go on to show the dialog while workers
            // drain.
            new Thread(() =>
            {
                // encoder.Finish and the action run only after every worker has exited, so no
                // Encode call overlaps them.
                Array.ForEach(threads, t => t.Join());
                encoder.Finish();
                action.Invoke();

                // The window may not exist yet if encoding finishes first. The flag then keeps the
                // dialog from opening at all.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    lock (this)
                    {
                        encodingFinished = true;
                        if (bufferWindow != null)
                        {
                            bufferWindow.Close();
                        }
                    }
                });
            }).Start();

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Monitor locks are re-entrant, so the close callback, dispatched to the UI thread
                // while ShowDialog pumps messages, can take this lock again.
                lock (this)
                {
                    if (encodingFinished)
                    {
                        return;
                    }
                    bufferWindow = new BufferWindow();
                    bufferWindow.CurrentValue = queue.Count;
                    // Current and maximum start equal, e.g. 40 queued elements; get lowers the
                    // current value as workers take them.
                    bufferWindow.MaxValue = queue.Count;
                    // ShowDialog blocks this Invoke, and with it the thread that called finish,
                    // until the window is closed.
                    bufferWindow.ShowDialog();
                }
            });
        }

        public class EncodingBufferElement
        {
            public float ExposureTime { get; set; }
            public string Suffix { get; set; }
            public DateTime StartupDate { get; set; }
            /// <summary>
            /// Handle requested by the producer before queueing and disposed by the worker after
            /// encoding.
            /// </summary>
            public HandledRessource<CameraImage>.Handle CameraImage { get; set; }
            public int? TotalImageCount { get; set; }
            public int CurrentImageCount { get; set; }
        }
    }
}
