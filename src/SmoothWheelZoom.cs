/*
 * Animates a height toward a target driven by mouse-wheel input. Reset sets both heights. Each
 * AddWheel then scales the target within the given limits, and Advance is called with the elapsed
 * time while IsActive to move CurrentHeight toward TargetHeight. Cancel stops the animation at the
 * current height.
 */
using System;

namespace MapleHuntMultiView
{
    internal sealed class SmoothWheelZoom
    {
        private const double Response = 35d;
        private const double SettleDistance = 0.05;
        private double _velocity;
        private int _direction;
        private double _minimum = 1d;
        private double _maximum = double.MaxValue;

        internal double CurrentHeight { get; private set; }
        internal double TargetHeight { get; private set; }
        internal bool IsActive { get; private set; }

        internal void Reset(double height)
        {
            CurrentHeight = TargetHeight = Math.Max(1, height);
            _velocity = 0;
            _direction = 0;
            IsActive = false;
        }

        internal void AddWheel(int delta, double visibleHeight, double minimum, double maximum)
        {
            if (delta == 0) return;
            _minimum = Math.Max(1, minimum);
            _maximum = Math.Max(_minimum, maximum);
            int direction = Math.Sign(delta);
            // When the wheel direction reverses, the animation restarts from the visible height,
            // so the new movement does not first use up the travel left toward the old target.
            if (direction != _direction && _direction != 0)
            {
                CurrentHeight = TargetHeight = Clamp(visibleHeight);
                _velocity = 0;
            }
            _direction = direction;
            CurrentHeight = Clamp(CurrentHeight);
            // One notch of 120 scales the target by 1.1 and 240 scales it by 1.21; at most 20
            // notches count per call.
            double steps = Math.Max(-20, Math.Min(20, delta / 120d));
            TargetHeight = Clamp(TargetHeight * Math.Pow(1.1, steps));
            IsActive = Math.Abs(TargetHeight - CurrentHeight) > 1e-6;
            if (!IsActive) _velocity = 0;
        }

        internal void Advance(double elapsedSeconds)
        {
            if (!IsActive || elapsedSeconds <= 0) return;
            double dt = Math.Min(1, elapsedSeconds);
            double start = CurrentHeight;
            double offset = start - TargetHeight;
            // Uses the closed form of a critically damped spring with rate Response, offset(t) =
            // (offset + slope·t)·e^(−Response·t), which is exact for any step length; dt is capped
            // at one second.
            double slope = _velocity + Response * offset;
            double decay = Math.Exp(-Response * dt);
            CurrentHeight = TargetHeight + (offset + slope * dt) * decay;
            _velocity = (_velocity - Response * slope * dt) * decay;
            // Keeps the new height between the start and the target, so a step never passes the
            // target.
            CurrentHeight = Clamp(Math.Max(Math.Min(start, TargetHeight), Math.Min(Math.Max(start, TargetHeight), CurrentHeight)));
            if (Math.Abs(TargetHeight - CurrentHeight) <= SettleDistance)
            {
                CurrentHeight = TargetHeight;
                _velocity = 0;
                IsActive = false;
            }
        }

        internal void Cancel()
        {
            TargetHeight = CurrentHeight;
            _velocity = 0;
            _direction = 0;
            IsActive = false;
        }

        private double Clamp(double height)
        {
            return Math.Max(_minimum, Math.Min(_maximum, height));
        }
    }
}
