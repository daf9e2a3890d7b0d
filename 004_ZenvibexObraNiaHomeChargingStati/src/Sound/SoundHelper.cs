/*
 * Produces audible beeps by pulsing a GPIO output pin through the device driver. Each beep holds
 * the pin on for 100 ms and then switches it off, with a short pause after it.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound
{
    public static class SoundHelper
    {

        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();


        /// <summary>
        /// Blocks the calling thread for the whole sequence. For example, 3 gives three on/off
        /// pulses, while zero or a negative count gives none. Driver exceptions are logged and not
        /// rethrown.
        /// </summary>
        public static void ShortBeep(int numberOfTimes)
        {
            try
            {
                for(int i = 0; i < numberOfTimes; i++)
                {
                    Pins.ZenvibexGpioDriverV1.WriteOutputValueToDevice(Pins.ZenvibexGpioDriverV1.PinEnum.IO_CTL_PIN_B0_ON);
                    System.Threading.Thread.Sleep(100);

                    Pins.ZenvibexGpioDriverV1.WriteOutputValueToDevice(Pins.ZenvibexGpioDriverV1.PinEnum.IO_CTL_PIN_B0_OFF);
                    if(numberOfTimes != i)
                        System.Threading.Thread.Sleep(20);
                }

            }catch(Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        public static void DisposeResources()
        {
        }


    }
}
