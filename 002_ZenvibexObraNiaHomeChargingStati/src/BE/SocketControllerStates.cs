/*
 * Tracks a socket's relay feedback state under a lock and accepts a new reading only if it was
 * collected more recently than the stored one. Raw feedback bytes are mapped to all-on, all-off or
 * some-on depending on whether the socket is three-phase. A bool overload maps straight to all-on
 * or all-off. Each accepted change saves the prior state and raises a change counter. Readers can
 * then fetch the state with its change id, or the previous and current states, as consistent
 * pairs.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    using Zenvibex.ObraNia.ChargingStation.Common.Dal;
    using System;
    using System.Diagnostics;

    public class SocketControllerStates
    {
        /// <summary>
        /// Decides whether three relay bits or only bit 0 are examined when a feedback byte is
        /// converted.
        /// </summary>
        private bool _isChargingPowerThreePhase;

        private string _socketCode;

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        public SocketControllerStates( bool isChargingPowerThreePhase, string socketCode )
        {
            this._isChargingPowerThreePhase = isChargingPowerThreePhase;
            this._socketCode = socketCode;
        }

        #region Relay feedback related

        private bool _hasFeedback;

        private byte _lastFeedbackFlags;

        /// <summary>
        /// Guards the state, previous state, stopwatch and change count so they are always read and
        /// written together.
        /// </summary>
        private Object _lockFeedback = new Object();

        /// <summary>
        /// Holds the stopwatch of the accepted reading, whose elapsed time is that reading's age.
        /// The initial one is never started, so the first reading is always accepted.
        /// </summary>
        private Stopwatch _feedbackTimeSinceCollection = new Stopwatch();
        /// <summary>
        /// Increases by one on each accepted change and is the change id returned by
        /// GetFeedbackStateWithId.
        /// </summary>
        private int _feedbackChangeCount = 0;
        private FeedbackStateEnum _previousFeedbackState = FeedbackStateEnum.AllOff;
        private FeedbackStateEnum _feedbackState = FeedbackStateEnum.AllOff;

        public bool SetFeedbackState( byte feedbackFlags, Stopwatch timeSinceCollection )
        {
            FeedbackStateEnum newValue = ConvertToFeedbackState( feedbackFlags );

            return SetFeedbackState( newValue, timeSinceCollection );
        }

        private bool SetFeedbackState( FeedbackStateEnum feedbackState, Stopwatch timeSinceCollection )
        {
            bool result = false;
            lock (this._lockFeedback)               
            {
                // A smaller elapsed time means a fresher reading. With 300 ms stored, a candidate
                // at 120 ms is accepted, while one at 450 ms is rejected and only logged.
                TimeSpan existingTs = this._feedbackTimeSinceCollection.Elapsed;
                TimeSpan candidateTs = timeSinceCollection.Elapsed;

                if (!this._feedbackTimeSinceCollection.IsRunning || existingTs > candidateTs)
                {
                    this._previousFeedbackState = this._feedbackState;
                    this._feedbackState = feedbackState;
                    // Keeps the caller's stopwatch reference, so its elapsed time keeps growing
                    // and later candidates are compared with this reading's current age.
                    this._feedbackTimeSinceCollection = timeSinceCollection;
                    this._feedbackChangeCount++;

                    _log.Debug( "#{0} FeedbackState change#{1} = {2} existing time = {3} candidate time = {4}",
                        this._socketCode,
                        this._feedbackChangeCount,
                        this._feedbackState,
                        existingTs,
                        candidateTs
                    );

                    result = true;
                }
                else
                {
                    _log.Warn( "#{0} FeedbackState {1} was called, but existing value ({2}) was newer than sent value ({3})",
                        this._socketCode,
                        feedbackState,
                        existingTs,
                        candidateTs
                    );
                }
            }
            return result;
        }

        public bool SetFeedbackState( bool hasFeedback, Stopwatch timeSinceCollection )
        {
            var newValue = (hasFeedback ? FeedbackStateEnum.AllOn : FeedbackStateEnum.AllOff);

            return SetFeedbackState( newValue, timeSinceCollection );
        }

        private FeedbackStateEnum ConvertToFeedbackState( byte newValue )
        {
            FeedbackStateEnum result;

            if (this._isChargingPowerThreePhase)
            {
                // Only the low three bits count: 0x07 or 0x0F gives AllOn, 0x08 gives AllOff, and
                // 0x05 gives SomeOn.
                if (( newValue & 7 ) == 7)
                    result = FeedbackStateEnum.AllOn;
                else if (( newValue & 7 ) == 0)
                    result = FeedbackStateEnum.AllOff;
                else
                    result = FeedbackStateEnum.SomeOn;
            }
            else
            {
                // Only bit 0 counts here, so 0x03 gives AllOn and 0x02 gives AllOff.
                if (( newValue & 1 ) == 1)
                    result = FeedbackStateEnum.AllOn;
                else if (( newValue & 1 ) == 0)
                    result = FeedbackStateEnum.AllOff;
                else
                    result = FeedbackStateEnum.SomeOn;
            }
            return result;
        }

        public FeedbackStateEnum FeedbackState
        {
            get
            {
                lock (this._lockFeedback)
                {
                    return this._feedbackState;
                }
            }
        }
        /// <summary>
        /// Returning the change id with the state lets a caller detect a new change even when the
        /// value repeats, for example AllOn followed by AllOn.
        /// </summary>
        public void GetFeedbackStateWithId( ref FeedbackStateEnum current, ref int currentChangeId )
        {
            lock (this._lockFeedback)
            {
                current = this._feedbackState;
                currentChangeId = this._feedbackChangeCount;
            }
        }

        public void GetFeedbackState( out FeedbackStateEnum previous, out FeedbackStateEnum current )
        {
            lock (this._lockFeedback)
            {
                previous = this._previousFeedbackState;
                current = this._feedbackState;
            }
        }

        #endregion
    }
}
