using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web
{
  /// <summary>
  /// This class manages the web session IDs.
  /// </summary>
  class WebSessionManager : IDisposable
  {
    private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

    /// <summary>
    /// The maximum number of sessions.
    /// </summary>
    public const int MaxSessions = 20;

    /// <summary>
    /// The time until a session expires in case of no communication.
    /// </summary>
    public const int ExpiresAfterMinutes = 60;

    /// <summary>
    /// The session ID length.
    /// </summary>
    const int LengthOfSessionId = 16;

    /// <summary>
    /// The session ID allowed characters.
    /// </summary>
    const string SessionIdCharacters = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ-";

    /// <summary>
    /// The timer period to remove expired sessions.
    /// </summary>
    const int PruneTimerPeriodSeconds = 60;

    /// <summary>
    /// The timer to remove expired sessions.
    /// </summary>
    private System.Threading.Timer _pruneSessionsTimer;

    /// <summary>
    /// A random number generator.
    /// </summary>
    private RNGCryptoServiceProvider _random = new RNGCryptoServiceProvider();

    /// <summary>
    /// The sync object when accessing the session list.
    /// </summary>
    private Object _lockSessionList = new object();

    /// <summary>
    /// The session list.
    /// </summary>
    private List<WebSession> _sessions = new List<WebSession>();

    /// <summary>
    /// Internal sessions store class.
    /// </summary>
    private class WebSession
    {
      // The session ID.
      public string SessionId;

      // The time elapsed since the last access to this web session.
      public Stopwatch IdleTime;
    }
    
    /// <summary>
    /// Default constructor.
    /// </summary>
    internal WebSessionManager()
    {
      // The timer is created stopped; it is only armed when a session is added and is stopped
      // again once no sessions remain.
      _pruneSessionsTimer = new Timer(PruneSessions, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Callback to to delete expired sessions.
    /// </summary>
    /// <param name="notUsed">Paramater not used, required by the delagate.</param>
    private void PruneSessions(object notUsed)
    {
      _log.Debug("PruneSessions");
      RemoveExpiredSessions();
    }

    /// <summary>
    /// Generate and add a session ID.
    /// </summary>
    /// <returns>The generated session ID.</returns>
    public string GetNewSessionId()
    {
      var sb = new char[LengthOfSessionId];
      var randomBytes = new byte[LengthOfSessionId];
      _random.GetBytes(randomBytes);
      for (int i = 0; i < LengthOfSessionId; i++)
      {
        // The alphabet has 63 characters, so a byte maps to it by modulo; with 256 values,
        // characters at positions 0 to 3 occur five times in 256 and the rest four times.
        sb[i] = SessionIdCharacters[randomBytes[i] % SessionIdCharacters.Length];
      }
      var result = new string(sb);
      // Adding the key before returning means the caller can validate it at once; adding may evict
      // the longest-idle session if 20 are active.
      AddSession(result);
      return result;
    }

    /// <summary>
    /// Add a new session.
    /// </summary>
    /// <param name="sessionId">The session ID to be added.</param>
    private void AddSession(String sessionId)
    {
      lock (_lockSessionList)
      {
        // Remove expired sessions
        RemoveExpiredSessions();

        // If the number of sessions is over the limit remove the oldest one.
        if (_sessions.Count >= MaxSessions)
        {
          // Starting at index 0 with a zero maximum means that if every session has zero elapsed
          // time, the first one is removed.
          int IndexOfElement = 0;
          double MaxTimeElapsed = 0;
          for (int Index = 0; Index < _sessions.Count; Index++)
          {
            if (_sessions[Index].IdleTime.ElapsedMilliseconds > MaxTimeElapsed)
            {
              MaxTimeElapsed = _sessions[Index].IdleTime.ElapsedMilliseconds;
              IndexOfElement = Index;
            }
          }
          // Expired sessions were already removed above, so this eviction only ever drops a live
          // session, the one idle longest.
          _sessions.RemoveAt(IndexOfElement);
        }

        // Add the new session
        WebSession session = new WebSession { SessionId = sessionId, IdleTime = new Stopwatch() };
        // The stopwatch starts at creation, so a session never checked afterwards expires 60
        // minutes after it was issued.
        session.IdleTime.Start();
        _sessions.Add(session);

        // Activate the timer to remove expired sessions.
        // The start time is set to PruneTimerPeriodSeconds to avoid removing sessions immediately.
        _pruneSessionsTimer.Change(PruneTimerPeriodSeconds * 1000, PruneTimerPeriodSeconds * 1000);
        // Each addition restarts the 60 second period, so frequent logins postpone the next
        // timer-driven prune; expiry is still checked on every add and every lookup.
        _log.Debug("Added session. Total sessions: {0}", _sessions.Count);
      }
    }

    /// <summary>
    /// Removes all expired sessions.
    /// Also deactivates the timer to check for expired sessions.
    /// </summary>
    private void RemoveExpiredSessions()
    {
      // The lock is re-entrant, so calls from AddSession and Exists, which already hold it, do not
      // deadlock; the timer callback takes it on its own thread.
      lock (_lockSessionList)
      {
        int Index = 0;
        while (Index < _sessions.Count)
        {
          // The limit is 60 * 60 * 1000 = 3,600,000 ms; a session at exactly that value is still
          // kept.
          if (_sessions[Index].IdleTime.ElapsedMilliseconds > (ExpiresAfterMinutes * 1000 * 60))
          {
            _log.Debug("Removing expired session: " + _sessions[Index]);
            _sessions.RemoveAt(Index);
          }
          else
          {
            // The index only advances when nothing was removed, because RemoveAt shifts the next
            // item into the current slot.
            Index++;
          }
        }

        // Stopping the timer here is undone by the next AddSession, which rearms it.
        if (_sessions.Count == 0)
          _pruneSessionsTimer.Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    /// <summary>
    /// Check if a given session already exists.
    /// </summary>
    /// <param name="sessionId">The session ID to be checked.</param>
    /// <returns>True if it already exists false otherwise.</returns>
    public bool Exists(string sessionId)
    {
      lock (_lockSessionList)
      {
        // Clear all expired sessions.
        RemoveExpiredSessions();

        // Get the first or default value of the session or null.
        WebSession session = _sessions.Where((s) => s.SessionId == sessionId).FirstOrDefault();
        
        // If found, reset idle time and return true. Otherwise return false.
        if (null != session)
        {
          // Checking if a session exists is considered activity
          // therefore we reset the timer.
          session.IdleTime.Reset();
          // Reset stops the stopwatch, so it must be started again or the session would never
          // expire.
          session.IdleTime.Start();
          return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Implement IDisposable.
    /// Do not make this method virtual.
    /// A derived class should not be able to override this method.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }

    /// <summary>
    /// This destructor will run only if the Dispose method does not get called.
    /// It gives your base class the opportunity to finalize.
    /// Do not provide destructors in types derived from this class.
    /// </summary>
    ~WebSessionManager()
    {
      Dispose(false);
    }
    bool _disposed = false;
    
    // Dispose(bool disposing) executes in two distinct scenarios.
    // If disposing equals true, the method has been called directly
    // or indirectly by a user's code. Managed and unmanaged resources
    // can be disposed.
    // If disposing equals false, the method has been called by the 
    // runtime from inside the finalizer and you should not reference 
    // other objects. Only unmanaged resources can be disposed.
    private void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!_disposed)
      {
        _log.Debug("Disposing WebSessionManager");
        
        // Exceptions from disposing the timer are swallowed so disposal, including from the
        // finalizer, never throws.
        try { _pruneSessionsTimer.Dispose(); }
        catch { }

        // Note disposing has been done.
        _disposed = true;
      }
      // Suppression runs on every explicit call, even when disposal already happened earlier.
      if (disposing)
      {
        // This object will be cleaned up by the Dispose method.
        // Therefore, you should call GC.SupressFinalize to
        // take this object off the finalization queue
        // and prevent finalization code for this object
        // from executing a second time.
        GC.SuppressFinalize(this);
      }
    }
  }
}
