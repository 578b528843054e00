/*
 * Delegate signature reporting current and total image count, remaining time and a percentage.
 */
using System;

namespace AstroPhotoCapture.Camera
{
    public delegate void PhotoConsumerStatusCallback(int currentImage, int totalImages, TimeSpan timeRemaining, float percentage);
}
