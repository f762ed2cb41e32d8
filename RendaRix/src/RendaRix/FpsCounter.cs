using System.Diagnostics;

namespace RendaRix
{
    /// <summary>
    /// Counts ticks since Start; each Tick returns the ticks per second so far.
    /// </summary>
    public class FpsCounter
    {
        private readonly Stopwatch _watch = new Stopwatch();
        private long _ticks;

        public void Start()
        {
            _ticks = 0;
            _watch.Restart();
        }

        public double Tick()
        {
            _ticks++;
            var seconds = _watch.Elapsed.TotalSeconds;
            return seconds > 0 ? _ticks / seconds : 0;
        }
    }
}
