using System;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using System.Diagnostics;
using Zenvibex.WinCE.Lcd;
using Zenvibex.WinCE.GPIO;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
  /// <summary>
  /// Drives a 20x4 character display. Full screen mode shows one message across all 80 characters;
  /// half screen mode shows two 9-column panes, one per outlet, refreshed by a timer.
  /// </summary>
  public static class LcdHelper
  {
    private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
    private static GpioLcdTransferProvider _lcdProvider = null;
    private static ILcdDisplay _lcd = null;

    #region FullScreenWriting

    /// <summary>
    /// <para>
    /// FullScreen and InFullScreenMode: Uses or shows the full LCD mode to be seen by the user.
    /// </para>
    /// </summary>

    static TimeSpan _minFullScreenExposureTime = new TimeSpan(0, 0, 10);
    static Stopwatch _fullScreenDisplayedWatch = new Stopwatch();

    #endregion FullScreenWriting

    #region HalfScreenTimer

    /// <summary>
    /// <para>
    /// HalfScreen and HalfScreenTimer: For two chargingspaces, the two halfscreens are two timers with same timer
    /// on both halfscreen, and over the time task displays the data for halfscreens. 
    /// </para>
    /// </summary>
    public static int NrOfChSpots = 2; //This kind of charging station has 2 ChargingSpots, so this is the default value.

    /// <summary>
    /// Both timers are created stopped and only start once the display exists or the mode changes.
    /// </summary>
    static Timer _halfScreenTimer = new Timer(new TimerCallback(HalfScreenTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
    static int _halfScreenTimerInterval = 5000;

    /// <summary>
    /// Period in which LCD is initialized
    /// </summary>
    static Timer _reinitializationTimer = new Timer(new TimerCallback(ReinitializationTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
    static int _reinitializationTimerInterval = 60000; // 1minute

    #endregion HalfScreenTimer

    /// <summary>
    /// lockInitialization- Only for locking to avoid crossbehavior of the timers LCD writings and editions
    /// </summary>
    static Object _lockInitialization = new Object();
    static Object _lockInFullScreenMode = new Object();


    static int _halfLcdColumns = 9;
    static string _leftText = "";
    static string _rightText = "";
    static string _lastWrittenText = "";
    public static GetLcdTextDelegate LeftTextMethod { get; set; }
    public static GetLcdTextDelegate RightTextMethod { get; set; }
    private static bool _inFullScreenMode = true;
    private static bool _isDisposed = false;
    public static NewSoftwareInstallationCheckDelegate NewSoftwareInstallationCheck { get; set; }

    public static bool InFullScreenMode
    {
      get { lock (_lockInFullScreenMode) { return _inFullScreenMode; } }
      // The setter only starts or stops timers; the caller writes the text. Setting full screen
      // again restarts the exposure stopwatch.
      private set
      {
        lock (_lockInFullScreenMode)
        {
          // Leaving half screen mode when already in it must not reschedule the timer, otherwise
          // each call would push the next refresh back.
          if (!_inFullScreenMode && !value)
            return;//if the mode doesn't change, do nothing.

          _inFullScreenMode = value;
          if (_inFullScreenMode)
          {
            _fullScreenDisplayedWatch.Reset();
            _fullScreenDisplayedWatch.Start();

            //If halfScreen timer is disabled, HalfScreenTimer_Tick won't fire.
            _halfScreenTimer.Change(Timeout.Infinite, Timeout.Infinite);

            //So that the new information will be written after the 2 timers start again.
            _leftText = "";
            _rightText = "";
          }
          else
          {
            _fullScreenDisplayedWatch.Stop();
            if (_fullScreenDisplayedWatch.Elapsed < _minFullScreenExposureTime) //full screen should be visible for at least 10 seconds
            {
              // Holds the full screen message for the rest of its 10 seconds; for example, after
              // 3.2 s shown the first half screen tick comes 6800 ms later.
              int dueTime = (int)_minFullScreenExposureTime.Subtract(_fullScreenDisplayedWatch.Elapsed).TotalMilliseconds;
              // Without real hardware the half screen timer is never started.
              if(!(_lcd is NullLcdDisplay))
                _halfScreenTimer.Change(dueTime, _halfScreenTimerInterval);
            }
            else
            {
              if (!(_lcd is NullLcdDisplay))
                _halfScreenTimer.Change(0, _halfScreenTimerInterval);
            }
          }
        }
      }
    }

   /// <summary>
   /// Property to return ILcdDisplay, initializes it on first use.
   /// </summary>
    private static ILcdDisplay LcdDisplay
    {
      // Builds the display on first use from the configured interface type; later calls return the
      // same instance.
      get
      {
        if (_isDisposed)
        {
          //throw a different message, whether application is disposed (e.g.changing language)
          //or not disposed, but sth is really wrong
          throw new ApplicationException("LcdDisplay was called, but is already disposed");
        }

        if (_lcd == null)
        {
          if (ChStatSettings.Current.UserInterfaceType == UserInterfaceTypeEnum.LCD)
          {
            // The pin order must match what GpioLcdTransferProvider expects; moving one pin sends
            // signals to the wrong display line.
            _lcdProvider = new GpioLcdTransferProvider(
              new PinName("G", 7),
              new PinName("F", 2),
              new PinName("F", 0),
              new PinName("G", 5),
              new PinName("F", 4),
              new PinName("G", 1),
              new PinName("F", 6));

            _lcd = new LcdDisplay(_lcdProvider);
          }
          else
          {
            _lcd = new NullLcdDisplay();
          }

          LanguageRes defaultLanguage = LanguageRes.GetDefaultLanguage();
          // Custom characters for the default language must be loaded before Begin sets up the
          // 20x4 layout.
          _lcd.DefineLocalCharacters(defaultLanguage.CharacterMaps, defaultLanguage.CultureName, true, _log);
          _lcd.Begin(Const.LcdColumns, Const.LcdLines);
          // Starts the once a minute reinitialization only after the display exists, because
          // ReinitializeLcdDisplay uses _lcd directly.
          _reinitializationTimer.Change(_reinitializationTimerInterval, _reinitializationTimerInterval);
        }
        return _lcd;
      }
    }
    /// <summary>
    /// Before the display is created this does nothing, and creation loads the default language's
    /// characters. A language changed before first use is therefore not applied here.
    /// </summary>
    public static void DefineLocalCharacters(LanguageRes language)
    {
      //if null, initialization was not made, then DefineLocalCharacter will be
      //called in the creation.
      if(_lcd != null)
        _lcd.DefineLocalCharacters(language.CharacterMaps, language.CultureName, false, _log);
    }

    /// <summary>
    /// Runs Begin again and redraws the last text, so the display recovers if its controller lost
    /// its state. This must only run after LcdDisplay has created _lcd.
    /// </summary>
    public static void ReinitializeLcdDisplay()
    {
      lock (_lockInitialization)
      {
        _lcd.Begin(Const.LcdColumns, Const.LcdLines);

        //first clear and then write to again initialize the display correctly, otherwise it writes over the smaller text
        Write(_lastWrittenText);
      }
    }

    public static void TurnOnHalfScreenDisplay()
    {
      Utils.Info(_log, "TurnOnHalfScreenDisplay");
      InFullScreenMode = false;
    }
    private static bool _isReinitializationTimerTickExecuting = false;
    private static Object _lockReinitializationTimerTick = new Object();
    /// <summary>
    /// The flag skips a tick while the previous one still runs instead of queuing it behind the
    /// lock.
    /// </summary>
    private static void ReinitializationTimer_Tick(Object stateInfo)
    {
      if (_isReinitializationTimerTickExecuting)
        return;
      lock (_lockReinitializationTimerTick)
      {
        try
        {
          _isReinitializationTimerTickExecuting = true;
          ReinitializeLcdDisplay();

        }
        finally
        {
          _isReinitializationTimerTickExecuting = false;
        }
      }
    }

    private static bool _isHalfScreenTimerTickExecuting = false;
    private static Object _lockHalfScreenTimerTick = new Object();
    /// <summary>
    /// Each tick asks both outlets for text and status, shows the welcome screen when every outlet
    /// is available, and redraws only when a pane text changed.
    /// </summary>
    private static void HalfScreenTimer_Tick(Object stateInfo)
    {
      if (_isHalfScreenTimerTickExecuting)
        return;

      //Not to run method when application,in this context, is the software (uses NullLcdDisplay type)
      if (_lcd is NullLcdDisplay)
        return;

      bool showEmpty = true;

      // in case we are displaying full screen,
      // prohibit displaying halfscreen
      // Helps with scenario when the car is connected
      // and the user disconnected the connector cable
      bool showWelcome = false;

      lock (_lockHalfScreenTimerTick)
      {
        try
        {
          _isHalfScreenTimerTickExecuting = true;
          // A tick that was already queued when full screen mode began stops the timer here and
          // writes nothing.
          if (InFullScreenMode) //by checking it, this method is inactivated. no need to call timer dispose.
          {
            _halfScreenTimer.Change(Timeout.Infinite, Timeout.Infinite);
            return;
          }
          showEmpty = true;
          showWelcome = false;
          ChSpotAvailabilityEnum leftSpotStatus = ChSpotAvailabilityEnum.NotWorking;
          string leftText = "";

          if (LeftTextMethod != null)
            leftSpotStatus = LeftTextMethod(out leftText);

          //read out the left delegate
          //pad the text to assure it is erasing old parts if needed
          if (NrOfChSpots > 1)
            leftText = leftText.PadRight(_halfLcdColumns * 4, ' ');

          // The welcome screen needs every outlet available; any charging, paused or waiting
          // outlet triggers the software installation check instead.
          showEmpty = leftSpotStatus == ChSpotAvailabilityEnum.Available;
          showWelcome = leftSpotStatus == ChSpotAvailabilityEnum.Charging ||
            leftSpotStatus == ChSpotAvailabilityEnum.ChargingPaused ||
            leftSpotStatus == ChSpotAvailabilityEnum.WaitingForCarReady;

          string rightText = "";
          
          if(NrOfChSpots > 1)
          {
            ChSpotAvailabilityEnum rightSpotStatus = ChSpotAvailabilityEnum.NotWorking;

            if (RightTextMethod != null)
              rightSpotStatus = RightTextMethod(out rightText);

            rightText = rightText.PadRight(_halfLcdColumns * 4, ' ');
            showEmpty = showEmpty && rightSpotStatus == ChSpotAvailabilityEnum.Available;
            showWelcome = showWelcome ||
              rightSpotStatus == ChSpotAvailabilityEnum.Charging ||
              rightSpotStatus == ChSpotAvailabilityEnum.ChargingPaused ||
              rightSpotStatus == ChSpotAvailabilityEnum.WaitingForCarReady;
          }
          
          //Both powerpoints are available. The welcome text should be shown.
          String welcomeText = "";
          if (showEmpty)
          {
            welcomeText = LanguageRes.GetDefaultLanguage().FullLcd_WelcomeScreen;
          }
          if (showWelcome)
          {
            if (NewSoftwareInstallationCheck != null)
            {
              NewSoftwareInstallationCheck(); //check buildingNewSoftware
              // The check may switch to full screen to show its own message; half screen text must
              // not overwrite it.
              if (InFullScreenMode)//Method Change.. Going to full screen mode.
                return; //exit method Timerf
            }
          }
          //if any of the two texts is empty - either because the EVSE is not working
          //or because the app is started for the first time - update LCD
          if (_leftText != leftText || _rightText != rightText)
          {
            _leftText = leftText;
            _rightText = rightText;
            // Writing under this lock keeps a mode change from starting in the middle of a redraw.
            lock (_lockInFullScreenMode)
            {
              //Write if chargingstation has 2 point and if one of strings is empty
              if (NrOfChSpots > 1)
              {
                if (welcomeText == "")
                {
                  WriteHalfScreen();
                }
                else
                {
                  Write(welcomeText);
                }
              }
              else //for one chargingspot
              {
                if (welcomeText == "")
                {
                  WriteFullScreen(_leftText, true);
                }
                else
                {
                  Write(welcomeText);
                }
              }
            }
            //lock ending
          }
        }
        finally
        {
          _isHalfScreenTimerTickExecuting = false;
        }
      }
    }

    /// <summary>
    /// Joins the panes row by row as 9 left characters, " |", then 9 right characters: 20 per row,
    /// 80 in total.
    /// </summary>
    private static void WriteHalfScreen()
    {
      try
      {
        //clock indicator for halfScreen and good to observe when is writting the new screen.
        Utils.Info(_log, "LCD half screen " + DateTime.Now.ToString("mm:ss"));

        StringBuilder sb = new StringBuilder(80);
        _leftText = _leftText.PadRight(_halfLcdColumns * 4, ' ');
        _rightText = _rightText.PadRight(_halfLcdColumns * 4, ' ');
        for (int i = 0; i < 4; i++)
        {
          sb.Append(_leftText.Substring(i * _halfLcdColumns, _halfLcdColumns));
          sb.Append(" |");
          sb.Append(_rightText.Substring(i * _halfLcdColumns, _halfLcdColumns));
        }
        Write(sb.ToString());
      }
      catch (Exception e)
      {
        _log.ErrorException("", e);
        // On error it blanks the display with 80 spaces rather than leaving half-written rows.
        Write("".PadRight(80, ' '));
      }
    }

    /// <summary>
    /// Switches to full screen before writing, which stops the half screen timer. A format string
    /// that does not match the parameters is shown raw instead of throwing.
    /// </summary>
    public static void WriteFullScreen(string resourceString, params string[] parameters)
    {
      InFullScreenMode = true;

      string text = "";
      try
      {
        text = string.Format(resourceString, parameters);
      }
      catch (Exception ex)
      {
        _log.ErrorException("Error while processing text: " + (resourceString ?? "text is null"), ex);
        text = resourceString ?? "";
      }
      Utils.Info(_log, "LCD " + DateTime.Now.ToString("hh:mm:ss") + ": " + text);
      WriteFullScreen(text, breakUpText: true);
    }
    /// <summary>
    /// Clips to 80 characters. Text of up to 40 characters is shifted 20 to the right so it starts
    /// on the second row, then everything is padded to 80.
    /// </summary>
    private static void WriteFullScreen(string text, bool breakUpText)
    {
      if (text == null || text == "")
      {
        LcdDisplay.Clear();
      }
      else
      {
        if (breakUpText)
          text = BreakUpText(text);

        int maxLength = 80;
        if (text.Length > maxLength)
          text = text.Substring(0, maxLength);

        if (text.Length < maxLength)
        {
          if (text.Length <= 40)//if it has one line of text, center it horizontally
          {
            text = text.PadLeft(text.Length + 20, ' ');
          }
          text = text.PadRight(maxLength, ' ');
        }
        Write(text);
      }
    }
    /// <summary>
    /// Text shorter than 80 is refused, but it is still stored as the last text, so
    /// reinitialization repeats the refusal. Callers must pad to 80.
    /// </summary>
    private static void Write(string text)
    {
      _lastWrittenText = text;
      if (text.Length < 80)
      {
        Utils.Info(_log, "BUG: Trying to write text that is too short (\"" + text + "\")");
        return;
      }

      // The same lock as reinitialization, so Begin never runs in the middle of a write.
      lock (_lockInitialization)
      {
        string[] texts = new string[4];
        //the display needs the logical lines in 1-3-2-4 order.
        texts[0] = text.Substring(0, 20);        //Index 1 
        texts[2] = text.Substring(20, 20);       //Index 3 
        texts[1] = text.Substring(40, 20);       //Index 2 
        texts[3] = text.Substring(60, 20);       //Index 4

        ILcdDisplay lcd = LcdDisplay;

        lcd.Clear();

        for(int i = 0; i < texts.Length; i++)
        {
          lcd.Write(texts[i]);
        }
      }
    }
    /// <summary>
    /// Breaks the up text.
    /// </summary>
    /// <param name="original">The original.</param>
    /// <returns>string</returns>
    private static string BreakUpText(string original)
    {
      //split the text into words
      string[] singleWords = original.Split(' ');
      string oneLineText = "";
      string result = "";
      for (int i = 0; i < singleWords.Length; i++)
      {
        if (singleWords[i].Length > 20)//word hyphening. ;)
        {
          result = result + singleWords[i].Substring(0, 20);
          oneLineText = oneLineText + singleWords[i].Substring(20);
        }
        else //if word are smaller than 20 characteres.
        {
          int expectedLength;
          if (oneLineText.Length == 0) //first word, add the complete word
          {
            expectedLength = singleWords[i].Length;
          }
          else //other words need to be separated by one space
          {
            expectedLength = oneLineText.Length + 1 + singleWords[i].Length;
          }
          if (expectedLength > 20)//if the line would exceed 20 characters.
          {//Word alignment in a single line. Completing with white characters.

            // Padding is half of the free space, rounded down; the remainder goes to the right.
            int missingCharacters = 20 - oneLineText.Length;
            int padding = missingCharacters / 2; //only one "half"

            oneLineText = oneLineText.PadLeft(oneLineText.Length + padding, ' ');
            oneLineText = oneLineText.PadRight(20, ' ');
            result += oneLineText; //add the completed line to the result
            oneLineText = ""; //clear the oneLineText for new data
          }

          //Saved into oneLineText
          if (oneLineText.Length == 0)
            oneLineText = singleWords[i];
          else
            oneLineText = oneLineText + " " + singleWords[i];
        }
      }
      if (oneLineText != "")
      {
        //means characters missing for alignment 2*20 characters.
        int missingCharacters = 20 - oneLineText.Length;
        int padding = missingCharacters / 2; //only one "half"

        oneLineText = oneLineText.PadLeft(oneLineText.Length + padding, ' ');
        oneLineText = oneLineText.PadRight(20, ' ');

        result += oneLineText;
      }
      return result;
    }

    /// <summary>
    /// After this, any use of LcdDisplay throws. Timers are released if a display was created,
    /// and the hardware only if it was a real one.
    /// </summary>
    public static void DisposeResources()
    {
      _isDisposed = true;

      if (_lcd != null)
      {
        _log.Debug("Disposing LcdHelper");

        if (_halfScreenTimer != null)
          _halfScreenTimer.Dispose();

        if (_reinitializationTimer != null)
          _reinitializationTimer.Dispose();

        if (_lcdProvider != null)
        {
          _lcdProvider.Dispose();
          _lcd = null;
          _lcdProvider = null;
        }
      }
    }

    /// <summary>
    /// Returns the outlet's status and sets its display text through the out parameter.
    /// </summary>
    public delegate ChSpotAvailabilityEnum GetLcdTextDelegate(out string lcdText);
    public delegate void NewSoftwareInstallationCheckDelegate();
  }
}
