/*
 * Signature SaveVideoConsumer uses to report remaining time and a 0-to-1 fraction.
 */
using System;

namespace AstroPhotoCapture.Camera
{
    public delegate void VideoConsumerStatusCallback(TimeSpan timeRemaining, float percentage);
}
