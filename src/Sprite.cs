using System;
using System.Collections.Generic;

namespace Definer
{
    public class Sprite
    {
        private Action<Frame> _delUpdateFrame;
        private int _iCurFrame;
        private int _iElapsedMs;

        public string Name { get; set; } = "";
        public bool Loop { get; set; }
        public List<Frame> Frames { get; } = new List<Frame>();

        public Sprite(Action<Frame> delUpdateFrame)
        {
            _delUpdateFrame = delUpdateFrame;
        }

        public void Start()
        {
            _iCurFrame = 0;
            _iElapsedMs = 0;
            if (Frames.Count > 0)
            {
                _delUpdateFrame(Frames[0]);
            }
        }

        /// <summary>
        /// Moves on by iMs; once the current frame has been shown for its Delay the next one is
        /// shown, the last wrapping to the first only when Loop, else staying.
        /// </summary>
        public void Step(int iMs)
        {
            if (Frames.Count == 0 || (_iCurFrame == Frames.Count - 1 && !Loop))
            {
                return;
            }
            _iElapsedMs += iMs;
            if (_iElapsedMs >= Frames[_iCurFrame].Delay)
            {
                _iElapsedMs = 0;
                _iCurFrame = (_iCurFrame + 1) % Frames.Count;
                _delUpdateFrame(Frames[_iCurFrame]);
            }
        }
    }
}
