/*
 * Collects power readings for a load diagram in a fixed 300-slot array that never grows, trading
 * resolution for history as readings keep coming. Callers reach one lazily created shared
 * instance. AddToGraphData either stores each reading in the next slot or buffers readings and
 * stores their average. When the array fills, it merges neighbouring pairs into the first half and
 * doubles how many readings each later slot stands for. GetLoadDiagram formats the filled slots as
 * time and value strings, and ClearGraphData resets the count and averaging factor but leaves the
 * averaging buffer as it is; all three take the same lock on the array.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
    {
    [SuppressMessage ("StyleCop.CSharp.ReadabilityRules", "SA1126:PrefixCallsCorrectly", Justification = "Reviewed. Suppression is OK here.")]
    internal class PowerDataCollector
        {
        #region attributes

        //Lock object for SINGLETON sync
        private static object _lockInstance = new object();
        private static PowerDataCollector _instance = null;

        /// <summary>
        /// Capacity of the array; once the count reaches it, compression halves the count to 150.
        /// </summary>
        private const int TargetSize = 300;
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Preallocated slots overwritten in place; the array also serves as the lock for all graph
        /// state.
        /// </summary>
        private PowerDataPoint[] _dataPoints;
        #endregion

        #region singleton

        /// <summary>
        /// Gets the singleton instance of PowerDataCollector
        /// </summary>
        public static PowerDataCollector Instance
            {
            get
                {
                // The second null check inside the lock stops two threads that both saw null from
                // each creating an instance.
                if (_instance == null)
                    {
                    lock (_lockInstance)
                        {
                        if (_instance == null) _instance = new PowerDataCollector();
                        }
                    }
                return _instance;
                }
            }
        #endregion singleton

        #region ctor

        /// <summary>
        /// Uses "." as the decimal separator so values format the same way whatever the current
        /// culture is.
        /// </summary>
        private NumberFormatInfo _numberFormat = null;

        /// <summary>
        /// Number of filled slots at the front of the array; after each AddToGraphData it stays
        /// between 0 and 299.
        /// </summary>
        private int _graphDataCount = 0;
        /// <summary>
        /// Raw readings waiting until there are enough of them to average into one slot.
        /// </summary>
        private List<PowerDataPoint> _dataPointBuffer = new List<PowerDataPoint>();
        /// <summary>
        /// Readings per slot, starting at 1 and doubling with each compression: 1, 2, 4, and so on.
        /// </summary>
        private int _dataPointsToAverage = 1;
        private Random _testRnd = new Random();

        private PowerDataCollector ()
            {
            // Every slot is filled before use because AddToGraphData only sets the fields of an
            // existing slot.
            _dataPoints = new PowerDataPoint [TargetSize];
            for (int i = 0; i < TargetSize; i++)
                {
                _dataPoints [i] = new PowerDataPoint();
                }
            try
                {
                _numberFormat = new System.Globalization.NumberFormatInfo();
                _numberFormat.NumberDecimalSeparator = ".";
                }
            catch (Exception ex)
                {
                // If this fails, _numberFormat stays null and later formatting falls back to the
                // culture's own separator.
                _log.ErrorException ("Could not get LanguageRes.GetDefaultLanguage().DecimalSeparator or could not create NumberFormatInfo", ex);
                }
            }

        #endregion ctor

        #region public methods

        /// <summary>
        /// Builds one row per filled slot, with the time as HH:mm and power to two decimals; for
        /// example, 3.456 recorded at 14:05 gives "14:05" and "3.46".
        /// </summary>
        public LoadDiagramRow[] GetLoadDiagram ()
            {
            System.Diagnostics.Stopwatch stopWatch1 = new System.Diagnostics.Stopwatch();
            stopWatch1.Start();
            LoadDiagramRow [] loadDiagramRows = null;
            // Holding the lock keeps a compression from rewriting slots while rows are being
            // copied.
            lock (_dataPoints)
                {
                if (_dataPoints == null) return new LoadDiagramRow [0];
                string dateFormat = "{0:HH:mm}";
                string numberFormat = "0.00";
                // The result is sized to the fill count, so after ClearGraphData it is an empty
                // array.
                loadDiagramRows = new LoadDiagramRow [_graphDataCount];
                for (int i = 0; i < _graphDataCount; i++)
                    {
                    loadDiagramRows [i] =
                        new LoadDiagramRow()
                        {
                        Time = string.Format (dateFormat, _dataPoints [i].Timestamp),
                        Value = _dataPoints [i].Power.ToString (numberFormat, _numberFormat)
                        };
                    }
                }
            stopWatch1.Stop();
            _log.Debug ("Creating LoadDiagramRows took " +  stopWatch1.ElapsedMilliseconds + " ms. Nr of elements:" + _graphDataCount);
            return loadDiagramRows;
            }

        public void ClearGraphData ()
            {
            lock (_dataPoints)
                {
                _graphDataCount = 0;
                _dataPointsToAverage = 1;
                }
            }

        /// <summary>
        /// Appends one reading. It either writes the reading straight into the next slot or
        /// collects it until _dataPointsToAverage readings can be stored as one averaged slot. It
        /// then compresses the array when full.
        /// </summary>
        public void AddToGraphData (PowerDataPoint newDataPoint)
            {
            try
                {
                _log.Debug ("AddToGraphData(power=" + newDataPoint.Power + ")");
                System.Diagnostics.Stopwatch stopWatch1 = new System.Diagnostics.Stopwatch();

                lock (_dataPoints)
                    {
                    stopWatch1.Start();
                    // At full resolution each reading takes its own slot.
                    if (_dataPointsToAverage == 1)
                        {
                        _dataPoints [_graphDataCount].Power = newDataPoint.Power;
                        _dataPoints [_graphDataCount].Timestamp = newDataPoint.Timestamp;
                        _graphDataCount++;
                        }
                    else
                        {
                        _dataPointBuffer.Add (newDataPoint);
                        // Only when the buffer holds as many readings as one slot covers is an
                        // averaged slot written.
                        if (_dataPointBuffer.Count() >= _dataPointsToAverage)
                            {
                            double calculatedAverage_power = 0;
                            double calculatedAverage_ticks = 0;
                            try
                                {
                                // If this throws, the average stays 0 and the slot is still
                                // written with power 0.
                                calculatedAverage_power = _dataPointBuffer.Average (pdp => pdp.Power);
                                }
                            catch (OverflowException)
                                {
                                _log.Error ("OverflowException while trying to calculate averagePower. Dump of Power numbers follows.");
                                var numStrs = new StringBuilder (_dataPointBuffer.Count() * 5);
                                for (int i = 0; i < _dataPointBuffer.Count(); i++)
                                    {
                                    numStrs.Append (_dataPointBuffer [i].Power).Append ("\t");
                                    }
                                _log.Error ("Power numbers: " + numStrs.ToString());
                                }
                            try
                                {
                                var bufferCount = _dataPointBuffer.Count;
                                for (int i = 0; i < bufferCount; i++)
                                    {
                                    // Each tick count is divided by the buffer size before adding,
                                    // so the running sum ends as the mean: ticks 100 and 300 give
                                    // 50 + 150 = 200.
                                    calculatedAverage_ticks += (double)_dataPointBuffer [i].Timestamp.Ticks / bufferCount;
                                    }
                                }
                            catch (OverflowException)
                                {
                                _log.Error ("OverflowException while trying to calculate ticksAverage. Dump of ticks numbers follows.");
                                var numStrs = new StringBuilder (_dataPointBuffer.Count() * 5);
                                for (int i = 0; i < _dataPointBuffer.Count(); i++)
                                    {
                                    numStrs.Append (_dataPointBuffer [i].Timestamp.Ticks).Append ("\t");
                                    }
                                _log.Error ("Ticks numbers: " + numStrs.ToString());
                                }

                            // The cast drops any fraction of a tick.
                            var averageTs = new DateTime ((long)calculatedAverage_ticks);
                            _dataPoints [_graphDataCount].Power = (float)calculatedAverage_power;
                            _dataPoints [_graphDataCount].Timestamp = averageTs;
                            _graphDataCount++;
                            // Emptying the buffer starts the next slot's group from scratch.
                            _dataPointBuffer.Clear();
                            }
                        }

                    ShowData();

                    // Merges pairs in place from the front: slot i becomes the mean of slots 2i
                    // and 2i+1, so slot 0 = mean(0,1) and slot 149 = mean(298,299). Going upward
                    // is sound because slots 2i and 2i+1 are always read before slot i is written,
                    // and no later step reads an index below 2i.
                    if (_graphDataCount >= TargetSize)
                        {
                        for (int i = 0; i < TargetSize / 2; i++)
                            {
                            var avrPow = (_dataPoints [2 * i].Power + _dataPoints [2 * i + 1].Power) / 2.0f;
                            // The sum of two long tick counts is divided with integer division, so
                            // an odd sum loses half a tick.
                            var avrTicks = (_dataPoints [2 * i].Timestamp.Ticks + _dataPoints [2 * i + 1].Timestamp.Ticks) / 2;
                            _dataPoints [i].Power = avrPow;
                            _dataPoints [i].Timestamp = new DateTime (avrTicks);
                            }
                        _graphDataCount = TargetSize / 2;
                        // Doubling keeps each new slot spanning as many raw readings as a merged
                        // slot does.
                        _dataPointsToAverage *= 2;

                        _log.Debug ("After Compression **********");
                        ShowData();
                        }
                    }
                _log.Debug ("AddToGraphData:_dataPoints was locked for " + stopWatch1.ElapsedMilliseconds + " ms");
                }
            catch (Exception ex)
                {
                // Any failure is logged and swallowed, so callers never see it. The lock is
                // released by then.
                _log.ErrorException ("", ex);
                }
            }

        /// <summary>
        /// Logs the fill count and the time of day of every filled slot. It is called only while
        /// the lock is held.
        /// </summary>
        private void ShowData ()
            {
            _log.Debug ("PowerDataCollector Count: " + _graphDataCount);
            var sb = new StringBuilder();
            sb.Append ("PowerDataCollector times: ");
            for (int i = 0; i < _graphDataCount; i++)
                {
                sb.Append (_dataPoints [i].Timestamp.TimeOfDay).Append (" ");
                }
            _log.Debug (sb.ToString());
            }

        /// <summary>
        /// One load diagram point, already formatted as display strings.
        /// </summary>
        public class LoadDiagramRow
            {
            public string Time;
            public string Value;
            }

        #endregion public methods
        }
    }
