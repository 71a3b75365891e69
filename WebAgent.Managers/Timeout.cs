using System;
using log4net;

namespace WebAgent.Managers
{
    /// <summary>
    /// Utility class to simplify mangaing exponential backoff for connection retries
    /// </summary>
    public class Timeout
    {
        /// <summary>
        /// Default Timeout to use 
        /// </summary>
        private const int DefaultMaxTimeout = 30000;

        /// <summary>
        /// Starting timeout value
        /// </summary>
        private const int InitialTimeout = 1000;
  
        /// <summary>
        /// Bound for the random time value to add
        /// </summary>
        private const int MaxRandom = 5000;
   
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(Timeout));

        /// <summary>
        /// Random generator
        /// </summary>
        private static readonly Random RandomGenerator = new Random();

        /// <summary>
        /// Current timeout, starting with 1s in ms
        /// </summary>
        private int _currentTimeout;

        /// <summary>
        /// Max timeout
        /// </summary>
        private readonly int _maxTimeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="Timeout"/> class
        /// </summary>
        public Timeout()
        {
            // The parameterised constructor chains here first and then overwrites this value, so
            // Reset runs in both paths.
            _maxTimeout = DefaultMaxTimeout;
            Reset();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Timeout"/> class
        /// </summary>
        public Timeout(int max) : this()
        {
            // No lower bound is enforced. A max below 1000 is still returned by the first GetNext,
            // since Math.Min caps each value at max.
            _maxTimeout = max;
        }

        /// <summary>
        /// Set the timeout to its initial value
        /// </summary>
        public void Reset()
        {
            _currentTimeout = InitialTimeout;
        }

        /// <summary>
        /// Gets the next timeout value to use
        /// </summary>
        /// <returns>A timeout value with a delay slightly greater than the last</returns>
        public int GetNext()
        {
            // Grows by half plus 0–4999 ms of jitter, then caps. From 1000: 1500 + r gives
            // 1500–6499, and after several calls it stays at 30000 by default. The random source
            // is shared and static, so concurrent callers share one unsynchronised Random.
            _currentTimeout = Math.Min((int) (_currentTimeout*1.5 + RandomGenerator.Next(MaxRandom)), _maxTimeout);
            Log.DebugFormat("Timeout = {0}", _currentTimeout);
            return _currentTimeout;
        }
    }
}
